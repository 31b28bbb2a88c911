/*
 * Changes a project fixture's name, description, tags and schema link, then returns its details.
 * Handle resolves the project and loads the live fixture, then rejects a new name that another
 * live fixture in the same project already uses. When a schema is requested, it loads that schema
 * from the same project and validates the fixture's current content against it. All of these
 * checks run before UpdateMetadata, so a failure leaves the fixture unchanged. An optional
 * expected RowVersion guards the single save.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Contracts;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Modules.Testing.Application.Commands.UpdateFixtureMetadata;
using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Modules.Testing.Domain.Entities;
using Qualetro.Modules.Testing.Domain.Enums;
using Qualetro.Modules.Testing.Infrastructure.Data;
using Qualetro.Modules.Testing.Infrastructure.Services;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Testing.Infrastructure.Handlers.Fixtures;

public class UpdateFixtureMetadataCommandHandler : ICommandHandler<UpdateFixtureMetadataCommand, FixtureDetailDto>
{
    private readonly TestingDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDb;
    private readonly IFixtureContentService _contentService;
    private readonly IFixtureSchemaValidator _schemaValidator;
    private readonly IApiDesignModule _apiDesign;

    public UpdateFixtureMetadataCommandHandler(
        TestingDbContext dbContext,
        ProjectsDbContext projectsDb,
        IFixtureContentService contentService,
        IFixtureSchemaValidator schemaValidator,
        IApiDesignModule apiDesign)
    {
        _dbContext = dbContext;
        _projectsDb = projectsDb;
        _contentService = contentService;
        _schemaValidator = schemaValidator;
        _apiDesign = apiDesign;
    }

    public async Task<FixtureDetailDto> Handle(UpdateFixtureMetadataCommand request, CancellationToken cancellationToken)
    {
        var projectId = await FixtureHandlerHelpers.ResolveProjectIdAsync(
            _projectsDb,
            request.OrganizationId,
            request.ProjectPublicId,
            cancellationToken);

        var fixture = await _dbContext.Fixtures
            .FirstOrDefaultAsync(f => f.PublicId == request.FixturePublicId && f.OwnerType == FixtureOwnerType.Project && f.OwnerId == projectId && !f.IsDeleted, cancellationToken);

        if (fixture is null)
        {
            throw new NotFoundException("Fixture not found.", "FIXTURE_NOT_FOUND");
        }

        // The duplicate check runs only when the name differs ordinally, so renaming "Login" to
        // "login" still queries. Excluding the fixture's own id keeps it from conflicting with
        // itself.
        if (!string.Equals(fixture.Name, request.Name, StringComparison.Ordinal))
        {
            var exists = await _dbContext.Fixtures
                .AnyAsync(f => f.OwnerType == FixtureOwnerType.Project && f.OwnerId == projectId && f.Name == request.Name && !f.IsDeleted && f.Id != fixture.Id, cancellationToken);
            if (exists)
            {
                throw new ConflictException("A fixture with this name already exists in the project.", "FIXTURE_NAME_DUPLICATE");
            }
        }

        // These stay null when no schema public id is sent, and in that case UpdateMetadata
        // receives nulls for the schema id and JSON.
        long? schemaId = null;
        string? schemaJson = null;
        string? schemaName = null;
        IReadOnlyList<FixtureValidationError> warnings = Array.Empty<FixtureValidationError>();

        if (request.LinkedSchemaPublicId.HasValue)
        {
            // The lookup is scoped to the resolved project, so a schema from another project
            // counts as missing and throws before anything changes.
            var schemaSnapshot = await _apiDesign.GetSchemaSnapshotInProjectAsync(
                request.LinkedSchemaPublicId.Value,
                projectId,
                cancellationToken);

            if (schemaSnapshot is null)
            {
                throw new NotFoundException("Linked schema not found.", "FIXTURE_LINKED_SCHEMA_NOT_FOUND");
            }

            schemaId = schemaSnapshot.Id;
            schemaJson = schemaSnapshot.JsonSchema;
            schemaName = schemaSnapshot.Name;
            // Existing content is checked against the newly requested schema. Mismatches come back
            // as warnings, not errors, and the metadata is still saved.
            warnings = await _schemaValidator.ValidateAsync(fixture.ContentJson, schemaJson, cancellationToken);
        }

        fixture.UpdateMetadata(request.Name, request.Description, request.Tags, schemaId, schemaJson);
        fixture.SetModified(request.ModifierUserId);
        if (request.ExpectedRowVersion != null)
        {
            // This is the same RowVersion guard as in the content update. If RowVersion is a
            // concurrency token, a stale expected value makes the save fail instead of
            // overwriting.
            _dbContext.Entry(fixture).Property(e => e.RowVersion).OriginalValue = request.ExpectedRowVersion;
        }
        await _dbContext.SaveChangesAsync(cancellationToken);

        // The DTO echoes the requested schema public id rather than reading a stored value.
        return FixtureHandlerHelpers.ToDetailDto(fixture, _contentService, request.LinkedSchemaPublicId, schemaName, warnings);
    }
}
