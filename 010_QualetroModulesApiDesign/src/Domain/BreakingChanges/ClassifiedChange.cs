/*
 * One rule finding, with its classification, source rule, target, text and optional hint.
 */
namespace Qualetro.Modules.ApiDesign.Domain.BreakingChanges;

public record ClassifiedChange(
    ChangeClassification Classification,
    string RuleId,
    DiffTarget Target,
    string Description,
    string? AffectedEntity,
    string? MigrationHint = null);
