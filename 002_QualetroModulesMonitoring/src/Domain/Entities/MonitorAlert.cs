/*
 * Represents an alert attached to a single monitor, with its own JSON condition and cooldown, and
 * a small state machine over the AlertState values Idle, Firing and Acknowledged. TryFire moves
 * the alert to Firing, but only when it is not already Firing and the cooldown since
 * LastTriggeredAt has passed. Acknowledge moves an alert from Firing to Acknowledged, and Resolve
 * returns it to Idle. Create and Update both reject a blank condition and any cooldown outside
 * 1–1440 minutes.
 */
using Qualetro.Shared.Abstractions;
using Qualetro.Modules.Monitoring.Domain.Enums;

namespace Qualetro.Modules.Monitoring.Domain.Entities;

public class MonitorAlert : AuditableEntity, ITenantEntity
{
    public long OrganizationId { get; private set; }
    public long MonitorId { get; private set; }
    public MonitorAlertType AlertType { get; private set; }
    public string ConditionJson { get; private set; } = default!;
    public bool IsEnabled { get; private set; } = true;
    public int CooldownMinutes { get; private set; } = 30;
    /// <summary>
    /// Create does not set this, so a new alert starts at the enum's default value.
    /// </summary>
    public AlertState State { get; private set; }
    public DateTime? LastTriggeredAt { get; private set; }
    public DateTime? LastResolvedAt { get; private set; }
    public Monitor Monitor { get; private set; } = default!;

    private MonitorAlert() { }

    public static MonitorAlert Create(
        long organizationId,
        long monitorId,
        MonitorAlertType alertType,
        string conditionJson,
        int cooldownMinutes = 30)
    {
        // The cooldown is checked before the condition here, so when both are bad the range error
        // is thrown first.
        if (cooldownMinutes < 1 || cooldownMinutes > 1440)
            throw new ArgumentOutOfRangeException(nameof(cooldownMinutes), "Cooldown must be between 1 and 1440 minutes.");
        if (string.IsNullOrWhiteSpace(conditionJson))
            throw new ArgumentException("Condition JSON is required.", nameof(conditionJson));

        return new MonitorAlert
        {
            OrganizationId = organizationId,
            MonitorId = monitorId,
            AlertType = alertType,
            ConditionJson = conditionJson,
            CooldownMinutes = cooldownMinutes
        };
    }

    /// <summary>
    /// Returns true only when this call actually moves the alert to Firing. Only Firing blocks a
    /// new fire, so an Acknowledged alert can fire again once the cooldown has passed.
    /// </summary>
    public bool TryFire()
    {
        if (State == AlertState.Firing)
            return false;

        if (LastTriggeredAt.HasValue)
        {
            var elapsed = DateTime.UtcNow - LastTriggeredAt.Value;
            // For example, with a 30-minute cooldown and a last trigger 20 minutes ago, this
            // returns false; after 31 minutes the alert fires.
            if (elapsed < TimeSpan.FromMinutes(CooldownMinutes))
                return false;
        }

        State = AlertState.Firing;
        LastTriggeredAt = DateTime.UtcNow;
        return true;
    }

    /// <summary>
    /// Works from Firing or Acknowledged and does nothing when already Idle. LastTriggeredAt is
    /// kept, so the cooldown still applies after a resolution.
    /// </summary>
    public void Resolve()
    {
        if (State == AlertState.Idle)
            return;

        State = AlertState.Idle;
        LastResolvedAt = DateTime.UtcNow;
    }

    public void Acknowledge()
    {
        // Valid only from Firing. In any other state the call does nothing, with no error.
        if (State != AlertState.Firing)
            return;

        State = AlertState.Acknowledged;
    }

    /// <summary>
    /// Uses the same checks as Create. The alert type, monitor and state are not changed.
    /// </summary>
    public void Update(string conditionJson, int cooldownMinutes, bool isEnabled)
    {
        if (cooldownMinutes < 1 || cooldownMinutes > 1440)
            throw new ArgumentOutOfRangeException(nameof(cooldownMinutes), "Cooldown must be between 1 and 1440 minutes.");
        if (string.IsNullOrWhiteSpace(conditionJson))
            throw new ArgumentException("Condition JSON is required.", nameof(conditionJson));

        ConditionJson = conditionJson;
        CooldownMinutes = cooldownMinutes;
        IsEnabled = isEnabled;
    }

    public void Enable()
    {
        IsEnabled = true;
    }

    public void Disable()
    {
        IsEnabled = false;
    }
}
