using MediatR;

namespace Qualetro.Modules.Billing.Domain.Events;

/// <summary>
/// Module-internal event fired when monthly credits are reset for an organization.
/// </summary>
public record CreditsResetEvent(
    long OrganizationId,
    int IncludedCredits,
    int RolledOverCredits) : INotification;
