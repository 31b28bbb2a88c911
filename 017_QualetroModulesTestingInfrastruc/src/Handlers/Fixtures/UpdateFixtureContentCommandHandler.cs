/*
 * Replaces a project fixture's content with new raw text and returns the updated details. Handle
 * resolves the project, loads the live fixture and looks up its linked schema snapshot. It then
 * passes the raw content, the format and the schema public id to PrepareContentAsync, which yields
 * the parsed JSON and the warnings that are reported back. The fixture is updated, a version is
 * added and an optional optimistic-concurrency check is armed. Changes are saved before and after
 * the pruning helper.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Contracts;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Modules.Testing.Application.Commands.UpdateFixtureContent;
using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Modules.Testing.Domain.Entities;
using Qualetro.Modules.Testing.Domain.Enums;
using Qualetro.Modules.Testing.Infrastructure.Data;
using Qualetro.Modules.Testing.Infrastructure.Services;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Testing.Infrastructure.Handlers.Fixtures;

public class UpdateFixtureContentCommandHandler : ICommandHandler<UpdateFixtureContentCommand, FixtureDetailDto>
{
    private readonly TestingDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDb;
    private readonly IFixtureContentService _contentService;
    private readonly IFixtureSchemaValidator _schemaValidator;
    private readonly IApiDesignModule _apiDesign;

    public UpdateFixtureContentCommandHandler(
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

    public async Task<FixtureDetailDto> Handle(UpdateFixtureContentCommand request, CancellationToken cancellationToken)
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

        Guid? linkedSchemaPublicId = null;
        string? linkedSchemaName = null;
        IReadOnlyList<FixtureValidationError> warnings = Array.Empty<FixtureValidationError>();

        // The snapshot is fetched before content preparation because its public id is an input to
        // PrepareContentAsync. With no link or no snapshot, null is passed and the DTO carries no
        // schema name.
        if (fixture.LinkedSchemaId.HasValue)
        {
            var schemaSnapshot = await _apiDesign.GetSchemaSnapshotAsync(fixture.LinkedSchemaId.Value, cancellationToken);
            if (schemaSnapshot is not null)
            {
                linkedSchemaPublicId = schemaSnapshot.PublicId;
                linkedSchemaName = schemaSnapshot.Name;
            }
        }

        // Only the first two of the five returned values are used, and the warnings replace the
        // empty default set above.
        var (contentJson, newWarnings, _, _, _) = await FixtureHandlerHelpers.PrepareContentAsync(
            _contentService, _schemaValidator, _apiDesign,
            request.ContentRaw, request.Format, linkedSchemaPublicId, projectId, cancellationToken);
        warnings = newWarnings;

        fixture.UpdateContent(request.ContentRaw, contentJson, request.Format);
        fixture.SetModified(request.ModifierUserId);
        FixtureHandlerHelpers.AddVersion(_dbContext, fixture, request.ModifierUserId);
        // This overwrites the tracked original RowVersion with the client's value. If RowVersion
        // is configured as a concurrency token, the next save's UPDATE matches only while the
        // stored row still has that value, and otherwise SaveChanges throws a concurrency
        // exception. A null expected value skips the check.
        if (request.ExpectedRowVersion != null)
        {
            _dbContext.Entry(fixture).Property(e => e.RowVersion).OriginalValue = request.ExpectedRowVersion;
        }
        // The concurrency check applies to this first save. The second save persists whatever the
        // pruning helper leaves tracked.
        await _dbContext.SaveChangesAsync(cancellationToken);
        await FixtureHandlerHelpers.PruneVersionsAsync(_dbContext, fixture.Id, cancellationToken);
        await _dbContext.SaveChangesAsync(cancellationToken);

        return FixtureHandlerHelpers.ToDetailDto(fixture, _contentService, linkedSchemaPublicId, linkedSchemaName, warnings);
    }
}
