namespace Qualetro.Modules.ApiDesign.Contracts.Dtos;

/// <summary>
/// DTO for custom style guide rules.
/// </summary>
public record CustomStyleGuideRuleDto(
    Guid Id,
    string RuleId,
    string Name,
    string Description,
    string Category,
    string Severity,
    string Target,
    string ConditionType,
    string ConditionField,
    string ConditionValue,
    bool IsEnabled,
    DateTime CreatedAt,
    DateTime? ModifiedAt);

/// <summary>
/// Request to create a custom style guide rule.
/// </summary>
public record CreateCustomStyleGuideRuleRequest(
    string Name,
    string Description,
    string Category,
    string Severity,
    string Target,
    string ConditionType,
    string ConditionField,
    string ConditionValue);
