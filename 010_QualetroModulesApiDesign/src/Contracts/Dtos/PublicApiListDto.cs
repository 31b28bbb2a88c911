/*
 * Carries a read-only list of public API summaries with a total count held separately from the
 * list.
 */
namespace Qualetro.Modules.ApiDesign.Contracts.Dtos;

public record PublicApiListDto(
    IReadOnlyList<PublicApiSummaryDto> Items,
    int TotalCount);
