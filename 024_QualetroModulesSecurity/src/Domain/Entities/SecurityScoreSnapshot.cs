using Qualetro.Modules.Security.Domain.Enums;
using Qualetro.Shared.Abstractions;

namespace Qualetro.Modules.Security.Domain.Entities;

/// <summary>A project's score on one day, the last one computed that day (trend points).</summary>
public class SecurityScoreSnapshot : Entity, ITenantEntity
{
    public long OrganizationId { get; private set; }
    public long ProjectId { get; private set; }
    public DateOnly Date { get; private set; }
    public int Score { get; private set; }
    public int CriticalCount { get; private set; }
    public int HighCount { get; private set; }
    public int MediumCount { get; private set; }
    public int LowCount { get; private set; }
    public int InfoCount { get; private set; }
    public SnapshotSource Source { get; private set; }
    public long? ScanRunId { get; private set; }

    private SecurityScoreSnapshot() { }

    /// <summary>
    /// Score and all counts stay zero until Set is called.
    /// </summary>
    public SecurityScoreSnapshot(long organizationId, long projectId, DateOnly date)
    {
        OrganizationId = organizationId;
        ProjectId = projectId;
        Date = date;
    }

    /// <summary>
    /// Overwrites every value, including the source and run, so recomputing a day replaces that
    /// day's point instead of adding a second one. scanRunId may be null.
    /// </summary>
    public void Set(int score, int critical, int high, int medium, int low, int info, SnapshotSource source, long? scanRunId)
    {
        Score = score;
        CriticalCount = critical;
        HighCount = high;
        MediumCount = medium;
        LowCount = low;
        InfoCount = info;
        Source = source;
        ScanRunId = scanRunId;
    }
}
