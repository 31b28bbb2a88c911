/*
 * Describes one rule violation, with nullable Path and EntityPublicId locating it.
 */
namespace Qualetro.Modules.ApiDesign.Contracts.Dtos;

public record StyleGuideViolationDto(
    string RuleId,
    string RuleName,
    string Category,
    string Severity,
    string Message,
    string? Path,
    Guid? EntityPublicId);
