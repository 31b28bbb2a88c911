/*
 * Tracks a request to merge a source branch into a target spec version, together with its
 * reviewers and its diff summary. Status starts at Open. SubmitForReview moves Open to InReview.
 * Approve works from Open or InReview. Reject works from any status except Merged or Closed.
 * MarkAsMerged requires Approved. Close works from any status except Merged. UpdateDiffSummary
 * replaces the counts and sets RequiresExplicitApproval to match HasBreakingChanges.
 */
using Qualetro.Modules.ApiDesign.Domain.Enums;
using Qualetro.Shared.Abstractions;

namespace Qualetro.Modules.ApiDesign.Domain.Entities;

public class MergeRequest : AuditableEntity, ISoftDeletable, ITenantEntity
{
    public long OrganizationId { get; private set; }

    public string Title { get; private set; } = null!;
    public string? Description { get; private set; }
    public MergeRequestStatus Status { get; private set; }

    public long SourceBranchId { get; private set; }
    public SpecBranch SourceBranch { get; private set; } = null!;

    public long TargetSpecVersionId { get; private set; }
    public SpecVersion TargetSpecVersion { get; private set; } = null!;

    /// <summary>
    /// Reviewers can only be added through AddReviewer. Comments are exposed read-only, and this
    /// class has no method that adds to them.
    /// </summary>
    private readonly List<MergeRequestReviewer> _reviewers = [];
    public IReadOnlyCollection<MergeRequestReviewer> Reviewers => _reviewers.AsReadOnly();

    private readonly List<MergeRequestComment> _comments = [];
    public IReadOnlyCollection<MergeRequestComment> Comments => _comments.AsReadOnly();

    // Diff summary
    public bool HasBreakingChanges { get; private set; }
    public bool RequiresExplicitApproval { get; private set; }
    public int EndpointsAdded { get; private set; }
    public int EndpointsModified { get; private set; }
    public int EndpointsRemoved { get; private set; }
    public int SchemasAdded { get; private set; }
    public int SchemasModified { get; private set; }
    public int SchemasRemoved { get; private set; }
    public int ConflictCount { get; private set; }

    public bool IsDeleted { get; private set; }
    public DateTime? DeletedAt { get; private set; }
    public long? DeletedBy { get; private set; }

    private MergeRequest() { }

    public static MergeRequest Create(
        string title,
        long sourceBranchId,
        long targetSpecVersionId,
        string? description = null)
    {
        // The title must not be blank and is stored trimmed. The branch and version ids are not
        // checked.
        ArgumentException.ThrowIfNullOrWhiteSpace(title);

        return new MergeRequest
        {
            Title = title.Trim(),
            Description = description?.Trim(),
            Status = MergeRequestStatus.Open,
            SourceBranchId = sourceBranchId,
            TargetSpecVersionId = targetSpecVersionId
        };
    }

    /// <summary>
    /// Updates merge request after a preview comparison.
    /// </summary>
    public void UpdateDiffSummary(
        int endpointsAdded,
        int endpointsModified,
        int endpointsRemoved,
        int schemasAdded,
        int schemasModified,
        int schemasRemoved,
        int conflictCount,
        bool hasBreakingChanges)
    {
        // Each call replaces the stored counts instead of adding to them, and negative values are
        // not rejected.
        EndpointsAdded = endpointsAdded;
        EndpointsModified = endpointsModified;
        EndpointsRemoved = endpointsRemoved;
        SchemasAdded = schemasAdded;
        SchemasModified = schemasModified;
        SchemasRemoved = schemasRemoved;
        ConflictCount = conflictCount;
        HasBreakingChanges = hasBreakingChanges;
        // After any call, the two flags are equal; before the first call, both are false.
        RequiresExplicitApproval = hasBreakingChanges;
    }

    /// <summary>
    /// Null, duplicate users and the current status are all unchecked, so a reviewer can be added
    /// even after the request is merged.
    /// </summary>
    public void AddReviewer(MergeRequestReviewer reviewer) => _reviewers.Add(reviewer);

    /// <summary>
    /// Transitions from Open to InReview when reviews are submitted.
    /// </summary>
    public void SubmitForReview()
    {
        // Approved, Rejected, Merged and Closed requests throw. A request that is already InReview
        // stays InReview, so calling this repeatedly is harmless.
        if (Status != MergeRequestStatus.Open && Status != MergeRequestStatus.InReview)
            throw new InvalidOperationException("Only open or in-review merge requests can receive reviews.");

        if (Status == MergeRequestStatus.Open)
            Status = MergeRequestStatus.InReview;
    }

    public void Approve()
    {
        // This method does not look at reviewers, MergePolicy or RequiresExplicitApproval; it
        // checks only the current status.
        if (Status != MergeRequestStatus.InReview && Status != MergeRequestStatus.Open)
            throw new InvalidOperationException("Only open or in-review merge requests can be approved.");
        
        Status = MergeRequestStatus.Approved;
    }

    public void Reject()
    {
        // Allowed from Open, InReview or Approved, and again from Rejected.
        if (Status == MergeRequestStatus.Merged || Status == MergeRequestStatus.Closed)
            throw new InvalidOperationException("Cannot reject a merged or closed merge request.");
        Status = MergeRequestStatus.Rejected;
    }

    public void MarkAsMerged()
    {
        // Approved is the only status that can move to Merged.
        if (Status != MergeRequestStatus.Approved)
            throw new InvalidOperationException("Only approved merge requests can be merged.");
        Status = MergeRequestStatus.Merged;
    }

    public void Close()
    {
        // Allowed from Rejected, and from Closed again; only Merged is final here.
        if (Status == MergeRequestStatus.Merged)
            throw new InvalidOperationException("Cannot close a merged merge request.");
        Status = MergeRequestStatus.Closed;
    }

    /// <summary>
    /// Soft-deletes the request without changing Status.
    /// </summary>
    public void Delete(long? deletedBy = null)
    {
        IsDeleted = true;
        DeletedAt = DateTime.UtcNow;
        DeletedBy = deletedBy;
    }
}
