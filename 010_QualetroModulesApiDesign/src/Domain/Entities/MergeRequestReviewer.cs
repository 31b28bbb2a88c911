/*
 * Records one user's review of a merge request. A review starts as Pending. Approve or
 * RequestChanges then records the outcome, the time and an optional trimmed comment.
 */
using Qualetro.Modules.ApiDesign.Domain.Enums;
using Qualetro.Shared.Abstractions;

namespace Qualetro.Modules.ApiDesign.Domain.Entities;

public class MergeRequestReviewer : Entity, ITenantEntity
{
    public long OrganizationId { get; private set; }

    public long MergeRequestId { get; private set; }
    public long UserId { get; private set; }

    public ReviewStatus ReviewStatus { get; private set; }
    public DateTime? ReviewedAt { get; private set; }
    public string? ReviewComment { get; private set; }

    private MergeRequestReviewer() { }

    /// <summary>
    /// OrganizationId is not set here and stays 0.
    /// </summary>
    public static MergeRequestReviewer Create(long mergeRequestId, long userId)
    {
        return new MergeRequestReviewer
        {
            MergeRequestId = mergeRequestId,
            UserId = userId,
            ReviewStatus = ReviewStatus.Pending
        };
    }

    /// <summary>
    /// There is no status guard, so a review can switch between approved and changes requested.
    /// Each call replaces the timestamp, and a null comment erases the previous one.
    /// </summary>
    public void Approve(string? comment = null)
    {
        ReviewStatus = ReviewStatus.Approved;
        ReviewedAt = DateTime.UtcNow;
        ReviewComment = comment?.Trim();
    }

    /// <summary>
    /// Overwrites the outcome, time and comment in the same way as Approve.
    /// </summary>
    public void RequestChanges(string? comment = null)
    {
        ReviewStatus = ReviewStatus.ChangesRequested;
        ReviewedAt = DateTime.UtcNow;
        ReviewComment = comment?.Trim();
    }
}
