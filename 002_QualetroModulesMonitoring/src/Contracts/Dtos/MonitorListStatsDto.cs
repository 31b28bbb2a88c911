/*
 * Immutable record that wraps a read-only list of per-monitor statistics items.
 */
namespace Qualetro.Modules.Monitoring.Contracts.Dtos;

public record MonitorListStatsDto(
    IReadOnlyList<MonitorStatsItemDto> Items);
