/*
 * Records that report usages as endpoint entries with a total count, plus separate usage counts
 * keyed by Guid.
 */
namespace Qualetro.Modules.ApiDesign.Contracts.Dtos;

public record ComponentUsageDto(List<ComponentUsageItemDto> Usages, int TotalCount);

public record ComponentUsageItemDto(
    Guid EndpointId,
    string Method,
    string Path);

public record ComponentUsageCountsDto(Dictionary<Guid, int> UsageCounts);
