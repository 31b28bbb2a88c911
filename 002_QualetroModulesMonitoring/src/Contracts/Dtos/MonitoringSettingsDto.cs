/*
 * Monitoring settings as returned to callers, plus an update request shape carrying the same six
 * fields.
 */
using System.Text.Json.Serialization;

namespace Qualetro.Modules.Monitoring.Contracts.Dtos;

public record MonitoringSettingsDto(
    int RetentionDays,
    int DefaultCheckIntervalSeconds,
    int DefaultTimeoutSeconds,
    int DefaultIncidentThreshold,
    string DefaultSchemaValidationMode,
    bool AutoCreateMonitorsOnSpecPublish);

/// <summary>
/// Mirrors MonitoringSettingsDto field for field, so adding or renaming a setting means editing
/// both records.
/// </summary>
public record UpdateMonitoringSettingsRequest(
    int RetentionDays,
    int DefaultCheckIntervalSeconds,
    int DefaultTimeoutSeconds,
    int DefaultIncidentThreshold,
    string DefaultSchemaValidationMode,
    bool AutoCreateMonitorsOnSpecPublish);
