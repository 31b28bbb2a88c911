namespace Qualetro.Modules.ApiDesign.Contracts.Dtos;

/// <summary>
/// Represents a resolved auto-mergeable change that can be applied without user review.
/// </summary>
public record AutoMergeableChange(
    string EntityType,
    Guid EntityPublicId,
    string EntityName,
    DiffChangeType ChangeType,
    string Source);
