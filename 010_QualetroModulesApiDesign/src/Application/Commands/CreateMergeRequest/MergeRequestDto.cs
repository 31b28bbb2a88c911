/*
 * Carries a merge request's summary as one immutable value: identity, status, branch, review
 * progress, and counts of endpoint, schema and conflict changes.
 */
namespace Qualetro.Modules.ApiDesign.Application.Commands.CreateMergeRequest;

/// <summary>
/// As a positional record, two instances with equal field values compare equal.
/// </summary>
public record MergeRequestDto(
    Guid Id,
    string Title,
    string? Description,
    string Status,
    Guid BranchId,
    string BranchName,
    DateTime CreatedAt,
    Guid? CreatedBy,
    bool HasBreakingChanges,
    bool RequiresExplicitApproval,
    int ReviewerCount,
    int ApprovedCount,
    int EndpointsAdded,
    int EndpointsModified,
    int EndpointsRemoved,
    int SchemasAdded,
    int SchemasModified,
    int SchemasRemoved,
    int ConflictCount);
