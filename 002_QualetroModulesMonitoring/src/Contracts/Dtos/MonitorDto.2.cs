/*
 * Positional records for alert lists, alert history entries and a monitor tree grouped by
 * environment; they only carry data and get value equality from being records.
 */
using System;
using System.Collections.Generic;

namespace Qualetro.Modules.Monitoring.Contracts.Dtos;

public record MonitorAlertListDto(
    IReadOnlyList<MonitorAlertDto> Items,
    int TotalCount);

/// <summary>
/// The trigger time, the resolve time and the duration are all nullable, so an entry can lack any
/// of them.
/// </summary>
public record AlertHistoryEntryDto(
    Guid AlertId,
    string AlertType,
    string ConditionJson,
    bool IsEnabled,
    int CooldownMinutes,
    string State,
    DateTime? TriggeredAt,
    DateTime? ResolvedAt,
    double? DurationMinutes);

public record AlertHistoryListDto(
    IReadOnlyList<AlertHistoryEntryDto> Items,
    int TotalCount);

/// <summary>
/// Baumansicht: Gruppierung nach Environment → ApiSpec → Monitors.
/// </summary>
public record MonitorGroupedTreeDto(
    IReadOnlyList<EnvironmentGroupDto> Groups,
    int TotalMonitors);

/// <summary>
/// EnvironmentId is nullable, so a group can have no environment id; the up, down and degraded
/// counts sit next to the total.
/// </summary>
public record EnvironmentGroupDto(
    Guid? EnvironmentId,
    string EnvironmentName,
    string AggregatedStatus,
    int TotalCount,
    int UpCount,
    int DownCount,
    int DegradedCount,
    bool IsInMaintenance,
    IReadOnlyList<ApiSpecGroupDto> SpecGroups);
