using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Security.Domain.Entities;
using Qualetro.Modules.Security.Domain.Enums;
using Qualetro.Modules.Security.Domain.Services;
using Qualetro.Modules.Security.Infrastructure.Data;

namespace Qualetro.Modules.Security.Infrastructure.Services;

/// <summary>
/// The live score: 100 less 25 for each open critical finding, 10 a high, 4 a medium and 1 a
/// low, never below 0. Open means Open or InProgress; info findings cost nothing.
/// </summary>
public sealed class SecurityScoreService(SecurityDbContext dbContext) : ISecurityScoreService
{
    /// <summary>
    /// The indexer cannot miss, because CalculateForProjectsAsync returns an entry for every
    /// distinct requested id.
    /// </summary>
    public async Task<SecurityScoreResult> CalculateAsync(long projectId, CancellationToken ct = default) =>
        (await CalculateForProjectsAsync([projectId], ct))[projectId];

    public async Task<IReadOnlyDictionary<long, SecurityScoreResult>> CalculateForProjectsAsync(
        IReadOnlyCollection<long> projectIds, CancellationToken ct = default)
    {
        var counts = await dbContext.Findings.AsNoTracking()
            .Where(f => projectIds.Contains(f.ProjectId)
                && (f.Status == FindingStatus.Open || f.Status == FindingStatus.InProgress))
            .GroupBy(f => new { f.ProjectId, f.Severity })
            .Select(g => new { g.Key.ProjectId, g.Key.Severity, Count = g.Count() })
            .ToListAsync(ct);
        // The score is computed even for a project with no completed run, so this flag is what
        // tells an unscanned 100 from a clean one.
        var scanned = await dbContext.ScanRuns.AsNoTracking()
            .Where(r => projectIds.Contains(r.ProjectId) && r.Status == ScanStatus.Completed)
            .Select(r => r.ProjectId).Distinct().ToListAsync(ct);

        // One timestamp is shared by every result of the batch.
        var now = DateTime.UtcNow;
        return projectIds.Distinct().ToDictionary(id => id, id =>
        {
            // Severities without an open finding sum to 0.
            int Count(Severity s) => counts.Where(c => c.ProjectId == id && c.Severity == s).Sum(c => c.Count);
            var (critical, high, medium, low) = (Count(Severity.Critical), Count(Severity.High), Count(Severity.Medium), Count(Severity.Low));
            // The score is clamped at 0. For example, 1 critical, 2 high, 3 medium and 5 low
            // findings give 100 - 25 - 20 - 12 - 5 = 38, and 4 critical findings alone already
            // reach 0.
            var score = Math.Max(0, 100 - 25 * critical - 10 * high - 4 * medium - low);
            return new SecurityScoreResult(score, critical, high, medium, low, Count(Severity.Info), scanned.Contains(id), now);
        });
    }

    /// <summary>Calculates the score and keeps it as the project's snapshot of today.</summary>
    public async Task<SecurityScoreResult> RecordAsync(long organizationId, long projectId, long? scanRunId, CancellationToken ct)
    {
        var result = await CalculateAsync(projectId, ct);
        // The day is taken in UTC, so a second call on the same UTC day overwrites that day's
        // snapshot instead of adding one.
        var today = DateOnly.FromDateTime(DateTime.UtcNow);
        var snapshot = await dbContext.ScoreSnapshots.FirstOrDefaultAsync(s => s.ProjectId == projectId && s.Date == today, ct);
        if (snapshot is null)
        {
            snapshot = new SecurityScoreSnapshot(organizationId, projectId, today);
            dbContext.ScoreSnapshots.Add(snapshot);
        }
        snapshot.Set(result.Score, result.CriticalCount, result.HighCount, result.MediumCount, result.LowCount,
            result.InfoCount, SnapshotSource.LatestScan, scanRunId);
        await dbContext.SaveChangesAsync(ct);
        return result;
    }
}
