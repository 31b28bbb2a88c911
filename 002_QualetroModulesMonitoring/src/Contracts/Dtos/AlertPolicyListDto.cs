/*
 * Pairs a read-only list of alert policies with a separately supplied total count.
 */
namespace Qualetro.Modules.Monitoring.Contracts.Dtos;

public record AlertPolicyListDto(
    IReadOnlyList<AlertPolicyDto> Items,
    int TotalCount);
