namespace Qualetro.Modules.ApiDesign.Application.Commands.CreateMergeRequest;

/// <summary>
/// Wire-format DTO for a merge-request comment thread.
/// </summary>
public record MergeRequestCommentDto(
    Guid Id,
    string Content,
    DateTime CreatedAt,
    Guid? CreatedBy,
    string EntityType,
    Guid? EntityPublicId,
    string? Field,
    Guid? ParentCommentId);

/// <summary>
/// Merge-request list with its total count.
/// </summary>
public record MergeRequestListDto(List<MergeRequestDto> Items, int TotalCount);
