using MediatR;

namespace Qualetro.Modules.Billing.Domain.Events;

/// <summary>
/// Module-internal event fired when an organization's credit usage
/// crosses a threshold.
/// </summary>
public record CreditsThresholdReachedEvent(
    long OrganizationId,
    CreditThreshold Threshold,
    int RemainingCredits,
    int TotalCredits) : INotification;
