/*
 * Holds a read-only list of mock rule DTOs with a separate total count.
 */
namespace Qualetro.Modules.MockServer.Contracts.Dtos;

public record MockRuleListDto(
    IReadOnlyList<MockRuleDto> Items,
    int TotalCount);
