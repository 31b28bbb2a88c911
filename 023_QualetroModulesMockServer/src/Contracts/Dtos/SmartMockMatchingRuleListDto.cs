/*
 * Wraps a read-only list of rule DTOs together with a separately carried total count.
 */
namespace Qualetro.Modules.MockServer.Contracts.Dtos;

public record SmartMockMatchingRuleListDto(
    IReadOnlyList<SmartMockMatchingRuleDto> Items,
    int TotalCount
);
