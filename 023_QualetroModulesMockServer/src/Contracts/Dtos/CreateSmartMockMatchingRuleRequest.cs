/*
 * Immutable request record holding the fields a caller supplies to create a matching rule;
 * CaseSensitive, FakerType, Remark and SortOrder are nullable and may be omitted.
 */
using Qualetro.Modules.MockServer.Domain.Enums;

namespace Qualetro.Modules.MockServer.Contracts.Dtos;

public record CreateSmartMockMatchingRuleRequest(
    MatchingDataType DataType,
    MatchingConditionType ConditionType,
    string ConditionDetails,
    bool? CaseSensitive,
    string? FakerType,
    MatchingRuleCategory Category,
    string? Remark,
    int? SortOrder
);
