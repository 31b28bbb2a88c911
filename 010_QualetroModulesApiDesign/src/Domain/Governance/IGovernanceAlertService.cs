/*
 * Evaluates a computed GovernanceSnapshot for one organization and creates alerts from it; nothing
 * is returned.
 */
namespace Qualetro.Modules.ApiDesign.Domain.Governance;

using Qualetro.Modules.ApiDesign.Domain.Entities;

public interface IGovernanceAlertService
{
    Task EvaluateAndCreateAlertsAsync(
        GovernanceSnapshot snapshot,
        long organizationId,
        CancellationToken cancellationToken = default);
}
