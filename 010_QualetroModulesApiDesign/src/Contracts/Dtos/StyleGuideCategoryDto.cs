/*
 * Holds one category's rules alongside enabled and total rule counts.
 */
namespace Qualetro.Modules.ApiDesign.Contracts.Dtos;

public record StyleGuideCategoryDto(
    string Category,
    IReadOnlyList<OrgStyleGuideRuleDto> Rules,
    int EnabledCount,
    int TotalCount
);
