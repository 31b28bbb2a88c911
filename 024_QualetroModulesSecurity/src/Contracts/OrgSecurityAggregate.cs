namespace Qualetro.Modules.Security.Contracts;

/// <summary>
/// Organization-wide security figures returned by <see cref="ISecurityModule.GetOrgSecurityAggregateAsync"/>:
/// the average latest score over the scored projects, the open critical findings and the number of projects.
/// </summary>
public record OrgSecurityAggregate(
    int AvgScore,
    int TotalCritical,
    int ProjectCount
);
