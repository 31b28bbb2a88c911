using Qualetro.Modules.Billing.Domain.Enums;
using Qualetro.Shared.Events;

namespace Qualetro.Modules.Billing.Domain.Events;

/// <summary>
/// Published by <c>ProcessTrialRecoveryRemindersJob</c> when an org crosses one of the
/// day-7/14/21/30 milestones since its trial expired. Subscribed by Notifications (for inbox + email)
/// and any other modules that want to react (analytics, CRM, etc.).
/// </summary>
public record TrialRecoveryReminderEvent : IntegrationEvent
{
    public required long OrganizationId { get; init; }
    /// <summary>
    /// Whole days since the trial's expiry; the publishing job raises this only at the day-7, 14,
    /// 21 and 30 milestones.
    /// </summary>
    public required int DaysSinceExpiry { get; init; }
    public required PlanTier TrialTier { get; init; }
}
