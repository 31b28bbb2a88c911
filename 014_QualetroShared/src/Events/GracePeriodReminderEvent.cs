using System.Diagnostics.CodeAnalysis;

namespace Qualetro.Shared.Events;

/// <summary>
/// Published at reminder thresholds of the payment grace period.
/// Triggers an in-app notification plus an email with payment instructions.
/// </summary>
public record GracePeriodReminderEvent : IntegrationEvent
{
    /// <summary>
    /// Copy constructor for "with"; a new required property must also be copied here or copies lose
    /// it.
    /// </summary>
    [SetsRequiredMembers]
    protected GracePeriodReminderEvent(GracePeriodReminderEvent original) : base(original)
    {
        OrganizationId = original.OrganizationId;
        DaysRemaining = original.DaysRemaining;
        GracePeriodEndsAt = original.GracePeriodEndsAt;
    }

    /// <summary>
    /// Parameterless constructor for object initializers and deserialization; base assigns a fresh
    /// EventId and OccurredAt.
    /// </summary>
    public GracePeriodReminderEvent() { }

    public required long OrganizationId { get; init; }

    /// <summary>Days remaining until the grace period expires.</summary>
    public required int DaysRemaining { get; init; }

    /// <summary>The deadline by which the balance must be paid.</summary>
    public required DateTime GracePeriodEndsAt { get; init; }
}
