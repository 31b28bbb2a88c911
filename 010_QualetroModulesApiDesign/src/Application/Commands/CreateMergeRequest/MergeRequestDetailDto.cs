/*
 * Immutable records that carry a merge request's details, change counts, reviewers and comments,
 * and each reviewer's review state.
 */
namespace Qualetro.Modules.ApiDesign.Application.Commands.CreateMergeRequest;

/// <summary>
/// Record equality compares the Reviewers and Comments lists by reference, not by their contents.
/// </summary>
public record MergeRequestDetailDto(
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
    int EndpointsAdded,
    int EndpointsModified,
    int EndpointsRemoved,
    int SchemasAdded,
    int SchemasModified,
    int SchemasRemoved,
    int ConflictCount,
    List<MergeRequestReviewerDto> Reviewers,
    List<MergeRequestCommentDto> Comments,
    Guid? CurrentUserId
);

/// <summary>
/// Every member except Id is nullable, so a reviewer entry can exist before any user, status or
/// review is recorded.
/// </summary>
public record MergeRequestReviewerDto(
    Guid Id,
    Guid? UserId,
    string? UserName,
    string? ReviewStatus,
    DateTime? ReviewedAt,
    string? ReviewComment
);
