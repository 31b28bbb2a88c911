/*
 * Records usage by a named consumer against one deprecation plan within an organization.
 */
namespace Qualetro.Modules.ApiDesign.Domain.Governance;

public interface IDeprecationUsageTracker
{
    Task TrackUsageAsync(
        long deprecationPlanId,
        string consumerIdentifier,
        long organizationId,
        CancellationToken ct = default);
}
