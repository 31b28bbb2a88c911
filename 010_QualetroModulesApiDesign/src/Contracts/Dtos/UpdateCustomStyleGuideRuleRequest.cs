/*
 * Request record for a partial update of a custom style guide rule.
 */
using Qualetro.Modules.ApiDesign.Domain.Enums;

namespace Qualetro.Modules.ApiDesign.Contracts.Dtos;

/// <summary>
/// Every parameter is nullable and defaults to null, so a caller can omit any field.
/// </summary>
public record UpdateCustomStyleGuideRuleRequest(
    string? Name = null,
    string? Description = null,
    string? Category = null,
    string? Severity = null,
    string? Target = null,
    string? ConditionType = null,
    string? ConditionField = null,
    string? ConditionValue = null,
    bool? IsEnabled = null);
