/*
 * Describes one organization-level smart-mock matching rule: its data type, condition, case
 * sensitivity, optional faker type, category, enabled flag and sort position.
 */
using Qualetro.Modules.MockServer.Domain.Enums;

namespace Qualetro.Modules.MockServer.Contracts.Dtos;

public record OrgSmartMockMatchingRuleDto(
    Guid Id,
    MatchingDataType DataType,
    MatchingConditionType ConditionType,
    string ConditionDetails,
    bool CaseSensitive,
    string? FakerType,
    MatchingRuleCategory Category,
    string? Remark,
    bool IsEnabled,
    int SortOrder,
    DateTime CreatedAt,
    DateTime? ModifiedAt
);
