using Qualetro.Shared.Abstractions;

namespace Qualetro.Modules.ApiDesign.Domain.Entities;

/// <summary>
/// One call to a deprecated endpoint or version; raw entries are rolled up per plan and day into
/// <see cref="DeprecationUsageLog"/> rows.
/// </summary>
public class DeprecationUsageEntry : Entity, ITenantEntity
{
    public long OrganizationId { get; private set; }
    public long DeprecationPlanId { get; private set; }
    public string ConsumerIdentifier { get; private set; } = string.Empty;
    public DateTimeOffset Timestamp { get; private set; }

    private DeprecationUsageEntry() { }

    /// <summary>Stamped now; a blank consumer is recorded as "anonymous".</summary>
    public static DeprecationUsageEntry Create(long deprecationPlanId, string consumerIdentifier, long organizationId)
    {
        return new DeprecationUsageEntry
        {
            DeprecationPlanId = deprecationPlanId,
            ConsumerIdentifier = string.IsNullOrWhiteSpace(consumerIdentifier) ? "anonymous" : consumerIdentifier,
            OrganizationId = organizationId,
            Timestamp = DateTimeOffset.UtcNow
        };
    }
}
