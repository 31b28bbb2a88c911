/*
 * Groups monitor tree items under an optional spec id, with up, down and degraded counts and an
 * aggregated status string.
 */
namespace Qualetro.Modules.Monitoring.Contracts.Dtos;

public record ApiSpecGroupDto(
    Guid? SpecId,
    string SpecName,
    string AggregatedStatus,
    int TotalCount,
    int UpCount,
    int DownCount,
    int DegradedCount,
    bool IsInMaintenance,
    IReadOnlyList<MonitorTreeItemDto> Monitors);
