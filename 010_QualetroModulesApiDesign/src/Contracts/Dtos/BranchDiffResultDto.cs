/*
 * Immutable records carrying a branch diff result: endpoint, schema and folder change lists,
 * conflicts, auto-mergeable changes and change counts.
 */
namespace Qualetro.Modules.ApiDesign.Contracts.Dtos;

public record BranchDiffResultDto(
    Guid BranchId,
    string BranchName,
    DiffSummary Summary,
    List<EndpointDiffEntry> EndpointChanges,
    List<SchemaDiffEntry> SchemaChanges,
    List<FolderDiffEntry> FolderChanges,
    List<MergeConflict> Conflicts,
    List<AutoMergeableChange> AutoMergeableChanges,
    int BreakingChangeCount,
    int NonBreakingChangeCount,
    int DeprecatedCount,
    List<ClassifiedChangeDto> ClassifiedChanges);

/// <summary>
/// Source and Target are both nullable, and ChangedFields is null unless passed.
/// </summary>
public record FolderDiffEntry(
    DiffChangeType ChangeType,
    FolderDiffInfo? Source,
    FolderDiffInfo? Target,
    List<string>? ChangedFields = null);

public record FolderDiffInfo(
    Guid Id,
    string Name,
    string? Icon,
    int SortOrder);

/// <summary>
/// Each instance names one field of one entity, with three nullable string values for it.
/// </summary>
public record MergeConflict(
    string EntityType,
    Guid EntityPublicId,
    string EntityName,
    string Field,
    string? BaseValue,
    string? MainValue,
    string? BranchValue);
