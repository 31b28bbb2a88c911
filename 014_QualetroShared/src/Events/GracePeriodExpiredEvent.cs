using System.Diagnostics.CodeAnalysis;

namespace Qualetro.Shared.Events;

/// <summary>
/// Published when an organization's payment grace period expires without the balance being
/// cleared. Triggers the service to cascade the account to Canceled / Free.
/// </summary>
public record GracePeriodExpiredEvent : IntegrationEvent
{
    /// <summary>
    /// Record copy constructor used by "with" expressions; SetsRequiredMembers lets it compile
    /// without an object initializer, so every required property must be copied here.
    /// </summary>
    [SetsRequiredMembers]
    protected GracePeriodExpiredEvent(GracePeriodExpiredEvent original) : base(original)
    {
        OrganizationId = original.OrganizationId;
        GracePeriodEndsAt = original.GracePeriodEndsAt;
    }

    public GracePeriodExpiredEvent() { }

    /// <summary>
    /// Identifies the organization whose grace period lapsed.
    /// </summary>
    public required long OrganizationId { get; init; }

    /// <summary>The deadline that just passed.</summary>
    public required DateTime GracePeriodEndsAt { get; init; }
}
