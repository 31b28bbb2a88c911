using Qualetro.Shared.Events;

namespace Qualetro.Modules.Billing.Domain.Events;

/// <summary>
/// Cross-module integration: fired when an organization reaches a threshold of a
/// configured limit.
/// </summary>
public record LimitReachedEvent(
    long OrganizationId,
    string LimitType,
    int CurrentUsage,
    int MaxAllowed, 
    LimitThreshold Threshold) : IntegrationEvent;
