/*
 * Record pairing API summaries with a TotalCount held as its own value, not computed from Items.
 */
namespace Qualetro.Modules.ApiDesign.Contracts.Dtos;

public record OrganizationApiListDto(
    IReadOnlyList<OrganizationApiSummaryDto> Items,
    int TotalCount);
