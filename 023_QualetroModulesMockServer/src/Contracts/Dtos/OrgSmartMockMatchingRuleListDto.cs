/*
 * Pairs a read-only list of matching rules with a separate total count.
 */
namespace Qualetro.Modules.MockServer.Contracts.Dtos;

public record OrgSmartMockMatchingRuleListDto(
    IReadOnlyList<OrgSmartMockMatchingRuleDto> Items,
    int TotalCount
);
