/*
 * Bundles a comparison of two spec versions: a diff summary, breaking, non-breaking and deprecated
 * counts, and classified, endpoint and schema change lists.
 */
namespace Qualetro.Modules.ApiDesign.Contracts.Dtos;

public record VersionComparisonResultDto(
    SpecVersionDto SourceVersion,
    SpecVersionDto TargetVersion,
    DiffSummary DiffSummary,
    int BreakingCount,
    int NonBreakingCount,
    int DeprecatedCount,
    List<ClassifiedChangeDto> ClassifiedChanges,
    List<EndpointDiffEntry> EndpointChanges,
    List<SchemaDiffEntry> SchemaChanges);
