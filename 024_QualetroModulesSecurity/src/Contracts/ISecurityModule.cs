namespace Qualetro.Modules.Security.Contracts;

/// <summary>
/// Cross-module entry point for Security data. Other modules read Security
/// counts / scores / quotas through this interface instead of depending on
/// Security's internal entities or MediatR queries.
/// </summary>
public interface ISecurityModule
{
    /// <summary>Count of currently-open findings for a project.</summary>
    Task<int> GetOpenFindingCountAsync(long projectId, CancellationToken cancellationToken = default);

    /// <summary>Latest 0-100 security score for a project, or null if none
    /// has been computed.</summary>
    Task<int?> GetSecurityScoreForProjectAsync(long projectId, CancellationToken cancellationToken = default);

    /// <summary>Batch variant for many projects.</summary>
    Task<IReadOnlyDictionary<long, int?>> GetSecurityScoresForProjectsAsync(
        IReadOnlyCollection<long> projectIds, CancellationToken cancellationToken = default);

    /// <summary>Count of scan profiles an organization has created.</summary>
    Task<int> GetScanProfileCountAsync(long organizationId, CancellationToken cancellationToken = default);

    /// <summary>One-shot security aggregate for an organization.</summary>
    Task<OrgSecurityAggregate> GetOrgSecurityAggregateAsync(
        long organizationId, CancellationToken cancellationToken = default);
}
