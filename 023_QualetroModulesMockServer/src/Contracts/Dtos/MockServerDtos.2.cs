/*
 * Immutable request records carry the data to create, fully update, or enable and disable an
 * organization-level smart mock matching rule.
 */
using Qualetro.Modules.MockServer.Domain.Enums;

namespace Qualetro.Modules.MockServer.Contracts.Dtos;

// ======================= 智能模拟匹配规则请求（组织级）=======================

public record CreateOrgSmartMockMatchingRuleRequest(
    MatchingDataType DataType,
    MatchingConditionType ConditionType,
    string ConditionDetails,
    bool? CaseSensitive,
    string FakerType,
    MatchingRuleCategory Category,
    string Remark,
    int? SortOrder);

/// <summary>
/// Unlike the create request, CaseSensitive and SortOrder are not nullable, so every update
/// supplies both.
/// </summary>
public record UpdateOrgSmartMockMatchingRuleRequest(
    MatchingDataType DataType,
    MatchingConditionType ConditionType,
    string ConditionDetails,
    bool CaseSensitive,
    string FakerType,
    MatchingRuleCategory Category,
    string Remark,
    int SortOrder);

/// <summary>
/// Holds only the enabled flag, so a rule can be switched without resending its other fields.
/// </summary>
public record ToggleOrgSmartMockMatchingRuleRequest(bool IsEnabled);
