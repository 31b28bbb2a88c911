/*
 * Groups search hits with their total count and query; HasMore defaults to false.
 */
namespace Qualetro.Modules.Dashboard.Contracts.Dtos;

public record SearchResultsDto(IReadOnlyList<SearchResultDto> Items, int TotalCount, string Query, bool HasMore = false);
