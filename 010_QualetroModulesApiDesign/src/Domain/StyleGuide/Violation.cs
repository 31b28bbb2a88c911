/*
 * Immutable finding from one rule, with an optional entity id.
 */
namespace Qualetro.Modules.ApiDesign.Domain.StyleGuide;

public record Violation(
    string RuleId,
    RuleSeverity Severity,
    string Message,
    string Path,
    Guid? EntityPublicId);
