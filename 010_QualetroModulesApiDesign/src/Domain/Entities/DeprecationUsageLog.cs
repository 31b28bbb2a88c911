using Qualetro.Shared.Abstractions;

namespace Qualetro.Modules.ApiDesign.Domain.Entities;

/// <summary>
/// The daily usage summary of one deprecation plan: request count, distinct consumers and the top
/// consumers as a JSON array of {consumer, count}.
/// </summary>
public class DeprecationUsageLog : Entity, ITenantEntity
{
    public long OrganizationId { get; private set; }
    public long DeprecationPlanId { get; private set; }
    public DateOnly Date { get; private set; }
    public int RequestCount { get; private set; }
    public int UniqueConsumerCount { get; private set; }
    public string? TopConsumersJson { get; private set; }

    private DeprecationUsageLog() { }

    public static DeprecationUsageLog Create(
        long deprecationPlanId,
        DateOnly date,
        int requestCount,
        int uniqueConsumerCount,
        string? topConsumersJson,
        long organizationId)
    {
        return new DeprecationUsageLog
        {
            DeprecationPlanId = deprecationPlanId,
            Date = date,
            RequestCount = requestCount,
            UniqueConsumerCount = uniqueConsumerCount,
            TopConsumersJson = topConsumersJson,
            OrganizationId = organizationId
        };
    }
}
