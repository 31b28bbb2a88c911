/*
 * Carries changelog entries, their per-kind counts and the optional compared version.
 */
namespace Qualetro.Modules.ApiDesign.Contracts.Dtos;

public record StructuredChangelogResultDto(
    List<ChangelogEntryDto> Entries,
    int BreakingCount,
    int NonBreakingCount,
    int DeprecatedCount,
    Guid? ComparedWithVersionId,
    string? ComparedWithVersionNumber,
    bool IsInitialVersion,
    IReadOnlyList<AffectedDependentSummaryDto>? AffectedDependents = null);
