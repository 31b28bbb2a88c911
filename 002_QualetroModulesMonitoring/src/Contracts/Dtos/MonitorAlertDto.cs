namespace Qualetro.Modules.Monitoring.Contracts.Dtos;

/// <summary>
/// One alert rule of a monitor. MonitorId is the monitor's public id; AlertType and State are the
/// camelCase enum names.
/// </summary>
public record MonitorAlertDto(
    Guid Id,
    Guid MonitorId,
    string AlertType,
    string ConditionJson,
    bool IsEnabled,
    int CooldownMinutes,
    string State,
    DateTime? LastTriggeredAt,
    DateTime? LastResolvedAt);
