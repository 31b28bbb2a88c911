using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Security.Contracts;
using Qualetro.Modules.Security.Domain.Enums;
using Qualetro.Modules.Security.Infrastructure.Data;

namespace Qualetro.Modules.Security.Infrastructure.Services;

/// <summary>
/// Security's figures for other modules. A project's score is its latest snapshot, the one its
/// last scan recorded; a project never scanned has none.
/// </summary>
public sealed class SecurityModule(SecurityDbContext dbContext) : ISecurityModule
{
    public Task<int> GetOpenFindingCountAsync(long projectId, CancellationToken cancellationToken = default) =>
        dbContext.Findings.CountAsync(f => f.ProjectId == projectId
            && (f.Status == FindingStatus.Open || f.Status == FindingStatus.InProgress), cancellationToken);

    /// <summary>
    /// GetValueOrDefault gives null, not 0, for a project without a snapshot.
    /// </summary>
    public async Task<int?> GetSecurityScoreForProjectAsync(long projectId, CancellationToken cancellationToken = default) =>
        (await GetSecurityScoresForProjectsAsync([projectId], cancellationToken)).GetValueOrDefault(projectId);

    public async Task<IReadOnlyDictionary<long, int?>> GetSecurityScoresForProjectsAsync(
        IReadOnlyCollection<long> projectIds, CancellationToken cancellationToken = default)
    {
        var latest = await LatestScoresAsync(dbContext.ScoreSnapshots.Where(s => projectIds.Contains(s.ProjectId)), cancellationToken);
        // Distinct keeps ToDictionary from throwing on a repeated id. Every requested id gets an
        // entry, and it is null when the project has no snapshot.
        return projectIds.Distinct().ToDictionary(id => id, id => latest.TryGetValue(id, out var score) ? (int?)score : null);
    }

    public Task<int> GetScanProfileCountAsync(long organizationId, CancellationToken cancellationToken = default) =>
        dbContext.ScanProfiles.CountAsync(p => p.OrganizationId == organizationId, cancellationToken);

    public async Task<OrgSecurityAggregate> GetOrgSecurityAggregateAsync(long organizationId, CancellationToken cancellationToken = default)
    {
        var latest = await LatestScoresAsync(dbContext.ScoreSnapshots.Where(s => s.OrganizationId == organizationId), cancellationToken);
        var critical = await dbContext.Findings.CountAsync(f => f.OrganizationId == organizationId
            && f.Severity == Severity.Critical
            && (f.Status == FindingStatus.Open || f.Status == FindingStatus.InProgress), cancellationToken);
        // The average covers only projects that have a snapshot, and an organization with none
        // gives 0 rather than letting Average throw on an empty set. Math.Round rounds halves to
        // even, so scores of 82 and 83 average 82.5 and give 82.
        var average = latest.Count == 0 ? 0 : (int)Math.Round(latest.Values.Average());
        return new OrgSecurityAggregate(average, critical, latest.Count);
    }

    private static async Task<Dictionary<long, int>> LatestScoresAsync(
        IQueryable<Domain.Entities.SecurityScoreSnapshot> snapshots, CancellationToken ct)
    {
        // All matching snapshots are loaded and the latest per project is picked in memory.
        // RecordAsync keeps one row per project and day, so this is one row per day scanned. MaxBy
        // cannot return null because every group has at least one row.
        var rows = await snapshots.AsNoTracking()
            .Select(s => new { s.ProjectId, s.Date, s.Score })
            .ToListAsync(ct);
        return rows.GroupBy(r => r.ProjectId)
            .ToDictionary(g => g.Key, g => g.MaxBy(r => r.Date)!.Score);
    }
}
