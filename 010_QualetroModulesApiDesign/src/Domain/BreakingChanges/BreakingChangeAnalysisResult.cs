/*
 * Carries one analysis's classified changes together with the breaking, non-breaking and
 * deprecated totals.
 */
namespace Qualetro.Modules.ApiDesign.Domain.BreakingChanges;

public record BreakingChangeAnalysisResult(
    IReadOnlyList<ClassifiedChange> Changes,
    int BreakingCount,
    int NonBreakingCount,
    int DeprecatedCount);
