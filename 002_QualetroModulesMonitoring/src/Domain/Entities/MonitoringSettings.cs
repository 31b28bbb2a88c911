/*
 * Holds one project's monitoring defaults: how long check records are kept, the check interval,
 * the timeout, the incident threshold, the schema validation mode and whether monitors are
 * auto-created on spec publish. CreateDefault builds an instance from the class constants. Update
 * replaces all six values at once after range checks that throw ArgumentOutOfRangeException. The
 * constants also serve as property initializers, so an instance built through the private
 * constructor alone still starts at the same defaults.
 */
using Qualetro.Modules.Monitoring.Domain.Enums;
using Qualetro.Shared.Abstractions;

namespace Qualetro.Modules.Monitoring.Domain.Entities;

/// <summary>
/// Settings for the monitoring module, scoped to a project.
/// </summary>
public class MonitoringSettings : AuditableEntity, ITenantEntity
{
    /// <summary>Default retention days for monitor checks.</summary>
    public const int DefaultRetentionDaysValue = 30;

    /// <summary>Default check interval in seconds (5 min).</summary>
    public const int DefaultCheckIntervalSecondsValue = 300;

    /// <summary>Default check timeout in seconds.</summary>
    public const int DefaultTimeoutSecondsValue = 30;

    /// <summary>Default incident threshold (consecutive failures).</summary>
    public const int DefaultIncidentThresholdValue = 3;

    /// <summary>Default schema validation mode.</summary>
    public const SchemaValidationMode DefaultSchemaValidationModeValue = SchemaValidationMode.Warn;

    public long OrganizationId { get; private set; }
    public long ProjectId { get; private set; }

    /// <summary>Default days to keep check records. Range: 1-365.</summary>
    public int RetentionDays { get; private set; } = DefaultRetentionDaysValue;

    /// <summary>Default check interval in seconds. Range: 30-86400.</summary>
    public int DefaultCheckIntervalSeconds { get; private set; } = DefaultCheckIntervalSecondsValue;

    /// <summary>Default check timeout in seconds. Range: 1-120.</summary>
    public int DefaultTimeoutSeconds { get; private set; } = DefaultTimeoutSecondsValue;

    /// <summary>Default incident threshold (consecutive failures). Range: 1-100.</summary>
    public int DefaultIncidentThreshold { get; private set; } = DefaultIncidentThresholdValue;

    /// <summary>Default schema validation behavior.</summary>
    public SchemaValidationMode DefaultSchemaValidationMode { get; private set; } = DefaultSchemaValidationModeValue;

    /// <summary>Whether monitors are created automatically when a spec is published.</summary>
    public bool AutoCreateMonitorsOnSpecPublish { get; private set; }

    /// <summary>
    /// Private, so code outside the class gets instances only through CreateDefault.
    /// </summary>
    private MonitoringSettings() { }

    /// <summary>
    /// Rejects zero and negative ids with ArgumentException, and AutoCreateMonitorsOnSpecPublish
    /// keeps the bool default of false. For example, CreateDefault(7) yields 30 days, a 300 s
    /// interval, a 30 s timeout, threshold 3 and Warn mode.
    /// </summary>
    public static MonitoringSettings CreateDefault(long projectId)
    {
        if (projectId <= 0)
            throw new ArgumentException("ProjectId must be positive.", nameof(projectId));

        return new MonitoringSettings
        {
            ProjectId = projectId,
            RetentionDays = DefaultRetentionDaysValue,
            DefaultCheckIntervalSeconds = DefaultCheckIntervalSecondsValue,
            DefaultTimeoutSeconds = DefaultTimeoutSecondsValue,
            DefaultIncidentThreshold = DefaultIncidentThresholdValue,
            DefaultSchemaValidationMode = DefaultSchemaValidationModeValue,
        };
    }

    public void Update(
        int retentionDays,
        int defaultCheckIntervalSeconds,
        int defaultTimeoutSeconds,
        int defaultIncidentThreshold,
        SchemaValidationMode defaultSchemaValidationMode,
        bool autoCreateMonitorsOnSpecPublish)
    {
        // All four checks run before any property is assigned, so a bad value such as
        // retentionDays 0 throws and leaves every setting unchanged rather than half-updated.
        ValidateRetentionDays(retentionDays);
        ValidateCheckInterval(defaultCheckIntervalSeconds);
        ValidateTimeout(defaultTimeoutSeconds);
        ValidateIncidentThreshold(defaultIncidentThreshold);

        RetentionDays = retentionDays;
        DefaultCheckIntervalSeconds = defaultCheckIntervalSeconds;
        DefaultTimeoutSeconds = defaultTimeoutSeconds;
        DefaultIncidentThreshold = defaultIncidentThreshold;
        // The mode and the auto-create flag are not range-checked and are taken as given.
        DefaultSchemaValidationMode = defaultSchemaValidationMode;
        AutoCreateMonitorsOnSpecPublish = autoCreateMonitorsOnSpecPublish;
    }

    // ── Validation helpers ─────────────────────────────────────────

    private static void ValidateRetentionDays(int value)
    {
        // Bounds are inclusive: 1 and 365 pass, 0 and 366 throw. The exception names the parameter
        // "value", so only the message text identifies which setting failed.
        if (value < 1 || value > 365)
            throw new ArgumentOutOfRangeException(nameof(value), "RetentionDays must be between 1 and 365.");
    }

    private static void ValidateCheckInterval(int value)
    {
        // Allows 30 seconds up to 86400 seconds, which is one day.
        if (value < 30 || value > 86400)
            throw new ArgumentOutOfRangeException(nameof(value), "DefaultCheckIntervalSeconds must be between 30 and 86400.");
    }

    private static void ValidateTimeout(int value)
    {
        if (value < 1 || value > 120)
            throw new ArgumentOutOfRangeException(nameof(value), "DefaultTimeoutSeconds must be between 1 and 120.");
    }

    private static void ValidateIncidentThreshold(int value)
    {
        if (value < 1 || value > 100)
            throw new ArgumentOutOfRangeException(nameof(value), "DefaultIncidentThreshold must be between 1 and 100.");
    }
}
