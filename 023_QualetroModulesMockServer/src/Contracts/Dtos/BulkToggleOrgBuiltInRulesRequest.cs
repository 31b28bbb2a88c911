using Qualetro.Modules.MockServer.Domain.Enums;

namespace Qualetro.Modules.MockServer.Contracts.Dtos;

/// <summary>
/// 批次切換組織內建規則。
/// 組織端 UI 的「整批關閉 / 整批開啟」只看邏輯實體（條件類型 + 資料型別 + 條件內容），
/// 不需要也不該在前端傳 RuleId —— 因為前端看到的清單是由「平台 Admin 預設」與「組織自建」合併而成的虛擬清單。
/// 此 request 由 command handler 分流：
///   - 該實體有組織自建規則 → 直接 toggle 自建規則的 IsEnabled
///   - 純繼承 Admin → Insert / Update SystemOrgMatchingRule override
/// </summary>
public record BulkToggleOrgBuiltInRulesRequest(
    IReadOnlyList<BulkToggleItem> Rules);

/// <summary>
/// 三元組 + 目標啟用狀態，作為 bulk toggle 的單一操作單位。
/// 三欄組合可唯一識別 SystemMatchingRule / SystemOrgMatchingRule 內的任一規則記錄
///（務必含 ConditionDetails 否則同型別不同內容會碰撞）。
/// </summary>
public record BulkToggleItem(
    MatchingConditionType ConditionType,
    MatchingDataType DataType,
    string? ConditionDetails,
    bool IsEnabled);
