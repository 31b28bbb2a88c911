/*
 * Two scoring seams: providers report a nullable per-project score under a component key, while
 * the calculator builds a GovernanceSnapshot for one specification, optionally narrowed by version
 * and organization.
 */
namespace Qualetro.Modules.ApiDesign.Domain.Governance;

using Qualetro.Modules.ApiDesign.Domain.Entities;

public interface IGovernanceScoreProvider
{
    string ComponentKey { get; }

    Task<int?> GetProjectScoreAsync(long projectId, CancellationToken ct = default);
}

public interface IGovernanceScoreCalculator
{
    Task<GovernanceSnapshot> CalculateAsync(
        long apiSpecificationId,
        long? specVersionId = null,
        long? organizationId = null,
        CancellationToken cancellationToken = default);
}
