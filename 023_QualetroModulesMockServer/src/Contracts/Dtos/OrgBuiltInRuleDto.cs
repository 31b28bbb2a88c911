using Qualetro.Modules.MockServer.Domain.Enums;

namespace Qualetro.Modules.MockServer.Contracts.Dtos;

/// <summary>
/// 組織覆蓋單一規則（known / fake / wildcard_inject 三類，不含 wildcard_morph）。
/// 與 Admin 表不同點：用邏輯 key（RuleKey）區分，因為清單會合併「平台預設」與「組織自建」兩個來源。
/// ConditionDetails 在含敏感資料的 known 規則會是遮罩後的長度資訊，不顯示原值。
/// HasOrgOverride 表示這一匹配語意（ConditionType + DataType + ConditionDetails）已有組織端自建規則。
/// </summary>
public record OrgBuiltInRuleDto(
    string RuleKey,
    MatchingDataType DataType,
    MatchingConditionType ConditionType,
    string? ConditionDetails,
    bool CaseSensitive,
    string? FakerType,
    MatchingRuleCategory Category,
    string? Remark,
    int SortOrder,
    bool IsEnabled,
    bool HasOrgOverride);

/// <summary>
/// 合併後的列表結果，連「有幾筆被組織自建規則覆蓋」一併回傳，前端可顯示提示文字
///（例如：「GUID 自動規則在 5 個產品類型啟用，其中 2 個有自建覆蓋」）。
/// </summary>
public record OrgBuiltInRuleListDto(
    IReadOnlyList<OrgBuiltInRuleDto> Items,
    int TotalCount,
    int OverrideCount);
