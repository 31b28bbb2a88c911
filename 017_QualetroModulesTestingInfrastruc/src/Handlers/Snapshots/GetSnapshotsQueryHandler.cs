/*
 * Lists a project's non-deleted snapshots one page at a time. It resolves the project, counts
 * every match, then fetches one page sorted by name. It then resolves public IDs for the page in
 * batches: one query for environments in the projects database and at most one for base seeds in
 * the testing database. Finally it maps each row, and the total count covers the whole filtered
 * set, not just the page.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Projects.Domain.Entities;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Modules.Testing.Application.Queries.GetSnapshots;
using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Modules.Testing.Infrastructure.Data;
using Qualetro.Modules.Testing.Infrastructure.Handlers.Fixtures;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Testing.Infrastructure.Handlers.Snapshots;

/// <summary>
/// Lists snapshots for a project with pagination.
/// </summary>
public class GetSnapshotsQueryHandler : IQueryHandler<GetSnapshotsQuery, SnapshotListDto>
{
    private readonly TestingDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDb;

    /// <summary>Initializes a new instance of <see cref="GetSnapshotsQueryHandler"/>.</summary>
    public GetSnapshotsQueryHandler(TestingDbContext dbContext, ProjectsDbContext projectsDb)
    {
        _dbContext = dbContext;
        _projectsDb = projectsDb;
    }

    /// <inheritdoc />
    public async Task<SnapshotListDto> Handle(GetSnapshotsQuery request, CancellationToken cancellationToken)
    {
        var projectId = await FixtureHandlerHelpers.ResolveProjectIdAsync(
            _projectsDb, request.OrganizationId, request.ProjectPublicId, cancellationToken);

        var query = _dbContext.Snapshots
            .AsNoTracking()
            .Where(s => s.ProjectId == projectId && !s.IsDeleted);

        // The count runs before paging so the caller gets the total across all pages.
        var totalCount = await query.CountAsync(cancellationToken);

        var skip = Math.Max(0, request.Skip);
        // Bounds the paging inputs: Skip -5 becomes 0, Take 0 becomes 1, and Take 1000 becomes
        // 500.
        var take = Math.Clamp(request.Take, 1, 500);

        var snapshots = await query
            .OrderBy(s => s.Name)
            .Skip(skip)
            .Take(take)
            .ToListAsync(cancellationToken);

        // Batch resolve environment and seed public IDs
        var environmentIds = snapshots.Select(r => r.EnvironmentId).Distinct().ToList();

        // Only the distinct environment IDs on this page are fetched, in one query, so there is no
        // lookup per snapshot.
        var environmentLookup = await _projectsDb.Environments
            .AsNoTracking()
            .Where(e => environmentIds.Contains(e.Id))
            .Select(e => new { e.Id, e.PublicId })
            .ToDictionaryAsync(e => e.Id, e => e.PublicId, cancellationToken);

        var baseSeedIds = snapshots
            .Where(r => r.BaseSeedId.HasValue)
            .Select(r => r.BaseSeedId!.Value)
            .Distinct()
            .ToList();

        // When no snapshot on the page has a base seed, the seed query is skipped and an empty
        // dictionary is used.
        var seedLookup = baseSeedIds.Count > 0
            ? await _dbContext.Seeds
                .AsNoTracking()
                .Where(s => baseSeedIds.Contains(s.Id))
                .Select(s => new { s.Id, s.PublicId })
                .ToDictionaryAsync(s => s.Id, s => s.PublicId, cancellationToken)
            : new();

        var items = snapshots.Select(r =>
        {
            Guid envPublicId = Guid.Empty;
            // An environment missing from the lookup leaves envPublicId as Guid.Empty.
            environmentLookup.TryGetValue(r.EnvironmentId, out envPublicId);

            Guid? basePubId = null;
            // A base seed ID with no matching seed row yields a null base seed public ID.
            if (r.BaseSeedId.HasValue && seedLookup.TryGetValue(r.BaseSeedId.Value, out var sPubId))
                basePubId = sPubId;

            return SnapshotHandlerHelpers.ToListDto(r, envPublicId, basePubId);
        }).ToList();

        return new SnapshotListDto(items, totalCount);
    }
}
