/*
 * Carries a list of check records together with a separate TotalCount value.
 */
namespace Qualetro.Modules.Monitoring.Contracts.Dtos;

public record MonitorCheckListDto(
    IReadOnlyList<MonitorCheckDto> Items,
    int TotalCount);
