namespace Qualetro.Modules.MockServer.Contracts.Dtos;

/// <summary>
/// 切換單筆系統內建規則的啟用狀態。
/// 組織端只能動「組織覆蓋表」，規則主體（Key / 條件 / 資料型別 等）由管理者統一管理、不可在此修改。
/// </summary>
public record ToggleOrgBuiltInRuleRequest(bool IsEnabled);
