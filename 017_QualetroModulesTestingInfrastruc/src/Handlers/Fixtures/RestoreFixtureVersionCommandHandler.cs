/*
 * Rolls a project fixture's content back to one of its stored versions and returns the fixture's
 * details. Handle resolves the project, loads the live fixture owned by that project, finds the
 * requested version by number among that fixture's versions, and copies that version's raw text,
 * parsed JSON and format onto the fixture. Changes are saved in two rounds around the
 * version-pruning helper. Only after both saves does it check the restored content against the
 * linked schema, and any warnings go into the returned DTO.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Contracts;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Modules.Testing.Application.Commands.RestoreFixtureVersion;
using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Modules.Testing.Domain.Entities;
using Qualetro.Modules.Testing.Domain.Enums;
using Qualetro.Modules.Testing.Infrastructure.Data;
using Qualetro.Modules.Testing.Infrastructure.Services;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Testing.Infrastructure.Handlers.Fixtures;

public class RestoreFixtureVersionCommandHandler : ICommandHandler<RestoreFixtureVersionCommand, FixtureDetailDto>
{
    private readonly TestingDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDb;
    private readonly IFixtureContentService _contentService;
    private readonly IFixtureSchemaValidator _schemaValidator;
    private readonly IApiDesignModule _apiDesign;

    public RestoreFixtureVersionCommandHandler(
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

    public async Task<FixtureDetailDto> Handle(RestoreFixtureVersionCommand request, CancellationToken cancellationToken)
    {
        var projectId = await FixtureHandlerHelpers.ResolveProjectIdAsync(
            _projectsDb,
            request.OrganizationId,
            request.ProjectPublicId,
            cancellationToken);

        // The lookup requires project ownership and excludes soft-deleted rows. A fixture public
        // id from another project or from the organization library therefore ends in not found and
        // is never restored.
        var fixture = await _dbContext.Fixtures
            .FirstOrDefaultAsync(f => f.PublicId == request.FixturePublicId && f.OwnerType == FixtureOwnerType.Project && f.OwnerId == projectId && !f.IsDeleted, cancellationToken);

        if (fixture is null)
        {
            throw new NotFoundException("Fixture not found.", "FIXTURE_NOT_FOUND");
        }

        // Versions are matched by the fixture's internal id plus the number, so version 3 of one
        // fixture can never be picked for another fixture.
        var version = await _dbContext.FixtureVersions
            .FirstOrDefaultAsync(v => v.FixtureId == fixture.Id && v.VersionNumber == request.VersionNumber, cancellationToken);

        if (version is null)
        {
            throw new NotFoundException("Fixture version not found.", "FIXTURE_VERSION_NOT_FOUND");
        }

        // UpdateContent, SetModified and AddVersion run in this order, so AddVersion gets a
        // fixture that already holds the restored content.
        fixture.UpdateContent(version.ContentRaw, version.ContentJson, version.Format);
        fixture.SetModified(request.ModifierUserId);
        FixtureHandlerHelpers.AddVersion(_dbContext, fixture, request.ModifierUserId);
        // The first save stores the version added above before the pruning helper runs. The second
        // save persists whatever that helper leaves tracked.
        await _dbContext.SaveChangesAsync(cancellationToken);
        await FixtureHandlerHelpers.PruneVersionsAsync(_dbContext, fixture.Id, cancellationToken);
        await _dbContext.SaveChangesAsync(cancellationToken);

        Guid? linkedSchemaPublicId = null;
        string? linkedSchemaName = null;
        IReadOnlyList<FixtureValidationError> warnings = Array.Empty<FixtureValidationError>();

        // Schema validation runs after the saves, so warnings describe the restored content and
        // never block the restore. With no link, or a null snapshot, the DTO gets null schema
        // fields and an empty warning list.
        if (fixture.LinkedSchemaId.HasValue)
        {
            var schemaSnapshot = await _apiDesign.GetSchemaSnapshotAsync(fixture.LinkedSchemaId.Value, cancellationToken);
            if (schemaSnapshot is not null)
            {
                linkedSchemaPublicId = schemaSnapshot.PublicId;
                linkedSchemaName = schemaSnapshot.Name;
                warnings = await _schemaValidator.ValidateAsync(fixture.ContentJson, schemaSnapshot.JsonSchema, cancellationToken);
            }
        }

        return FixtureHandlerHelpers.ToDetailDto(fixture, _contentService, linkedSchemaPublicId, linkedSchemaName, warnings);
    }
}
