/*
 * Loads one snapshot's details. It resolves the project ID from the organization and project
 * public ID, then loads the snapshot only if it belongs to that project and is not soft-deleted;
 * otherwise it throws NotFoundException. It then converts the snapshot's internal environment and
 * base seed IDs into public IDs for the DTO. The snapshot and seed come from the testing database,
 * and the environment comes from the projects database.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Modules.Testing.Application.Queries.GetSnapshotById;
using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Modules.Testing.Infrastructure.Data;
using Qualetro.Modules.Testing.Infrastructure.Handlers.Fixtures;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Testing.Infrastructure.Handlers.Snapshots;

/// <summary>
/// Retrieves a single snapshot by its public identifier.
/// </summary>
public class GetSnapshotByIdQueryHandler : IQueryHandler<GetSnapshotByIdQuery, SnapshotDetailDto>
{
    private readonly TestingDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDb;

    /// <summary>Initializes a new instance of <see cref="GetSnapshotByIdQueryHandler"/>.</summary>
    public GetSnapshotByIdQueryHandler(TestingDbContext dbContext, ProjectsDbContext projectsDb)
    {
        _dbContext = dbContext;
        _projectsDb = projectsDb;
    }

    /// <inheritdoc />
    public async Task<SnapshotDetailDto> Handle(GetSnapshotByIdQuery request, CancellationToken cancellationToken)
    {
        var projectId = await FixtureHandlerHelpers.ResolveProjectIdAsync(
            _projectsDb, request.OrganizationId, request.ProjectPublicId, cancellationToken);

        var snapshot = await _dbContext.Snapshots
            .AsNoTracking()
            .FirstOrDefaultAsync(s => s.PublicId == request.SnapshotPublicId && s.ProjectId == projectId && !s.IsDeleted, cancellationToken);

        if (snapshot is null)
            throw new NotFoundException("Snapshot not found.", "SNAPSHOT_NOT_FOUND");

        var environmentPublicId = await SnapshotHandlerHelpers.GetEnvironmentPublicIdAsync(
            _projectsDb, snapshot.EnvironmentId, cancellationToken);

        Guid? baseSeedPublicId = null;

        // A base seed is optional, so baseSeedPublicId stays null when the snapshot has none.
        if (snapshot.BaseSeedId.HasValue)
        {
            baseSeedPublicId = await _dbContext.Seeds
                .AsNoTracking()
                .Where(s => s.Id == snapshot.BaseSeedId.Value)
                .Select(s => (Guid?)s.PublicId)
                .FirstOrDefaultAsync(cancellationToken);
        }

        return SnapshotHandlerHelpers.ToDetailDto(snapshot, environmentPublicId, baseSeedPublicId);
    }
}
