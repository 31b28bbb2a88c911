/*
 * Defines one alert rule inside a policy: its alert type, a JSON condition, a cooldown in minutes,
 * optional notification channels as JSON, and an enabled flag. Create and Update apply the same
 * checks: the condition must not be blank, and the cooldown must fall between 1 and 1440 minutes
 * inclusive. The JSON strings are stored exactly as passed and are neither parsed nor trimmed.
 */
using Qualetro.Shared.Abstractions;
using Qualetro.Modules.Monitoring.Domain.Enums;

namespace Qualetro.Modules.Monitoring.Domain.Entities;

public class AlertPolicyRule : AuditableEntity, ITenantEntity
{
    /// <summary>
    /// Neither Create nor Update assigns this, so on a new instance it holds the long default of 0.
    /// </summary>
    public long OrganizationId { get; private set; }
    public long AlertPolicyId { get; private set; }
    public MonitorAlertType AlertType { get; private set; }
    public string ConditionJson { get; private set; } = default!;
    /// <summary>
    /// Matches the default value of Create's cooldownMinutes parameter.
    /// </summary>
    public int CooldownMinutes { get; private set; } = 30;
    public string? NotificationChannelsJson { get; private set; }
    public bool IsEnabled { get; private set; } = true;
    public AlertPolicy Policy { get; private set; } = default!;

    private AlertPolicyRule() { }

    /// <summary>
    /// A new rule is always enabled. Create does not check AlertPolicyId, and it never sets
    /// OrganizationId or Policy.
    /// </summary>
    public static AlertPolicyRule Create(
        long alertPolicyId,
        MonitorAlertType alertType,
        string conditionJson,
        int cooldownMinutes = 30,
        string? notificationChannelsJson = null)
    {
        if (string.IsNullOrWhiteSpace(conditionJson))
            throw new ArgumentException("Condition JSON is required.", nameof(conditionJson));
        // Both bounds are inclusive: 1 and 1440, which is one day, are accepted, while 0 and 1441
        // throw.
        if (cooldownMinutes < 1 || cooldownMinutes > 1440)
            throw new ArgumentOutOfRangeException(nameof(cooldownMinutes), "Cooldown must be between 1 and 1440 minutes.");

        return new AlertPolicyRule
        {
            AlertPolicyId = alertPolicyId,
            AlertType = alertType,
            ConditionJson = conditionJson,
            CooldownMinutes = cooldownMinutes,
            NotificationChannelsJson = notificationChannelsJson,
            IsEnabled = true
        };
    }

    /// <summary>
    /// Replaces all four editable fields at once, so passing null for the channels clears them. The
    /// alert type and the owning policy id cannot be changed after creation.
    /// </summary>
    public void Update(string conditionJson, int cooldownMinutes, string? notificationChannelsJson, bool isEnabled)
    {
        if (string.IsNullOrWhiteSpace(conditionJson))
            throw new ArgumentException("Condition JSON is required.", nameof(conditionJson));
        if (cooldownMinutes < 1 || cooldownMinutes > 1440)
            throw new ArgumentOutOfRangeException(nameof(cooldownMinutes), "Cooldown must be between 1 and 1440 minutes.");

        ConditionJson = conditionJson;
        CooldownMinutes = cooldownMinutes;
        NotificationChannelsJson = notificationChannelsJson;
        IsEnabled = isEnabled;
    }
}
