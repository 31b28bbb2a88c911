/*
 * Immutable read model of a stored matching rule that adds an Id, built-in and enabled flags and
 * timestamps; unlike the create request, CaseSensitive and SortOrder are non-nullable and always
 * carry a value.
 */
using Qualetro.Modules.MockServer.Domain.Enums;

namespace Qualetro.Modules.MockServer.Contracts.Dtos;

public record SmartMockMatchingRuleDto(
    Guid Id,
    MatchingDataType DataType,
    MatchingConditionType ConditionType,
    string ConditionDetails,
    bool CaseSensitive,
    string? FakerType,
    MatchingRuleCategory Category,
    string? Remark,
    bool IsBuiltIn,
    bool IsEnabled,
    int SortOrder,
    DateTime CreatedAt,
    DateTime? ModifiedAt
);
