using Qualetro.Modules.Documentation.Domain.Enums;
using Qualetro.Shared.Abstractions;
using Qualetro.Shared.Enums;

namespace Qualetro.Modules.Documentation.Domain.Entities;

/// <summary>
/// A versioned snapshot of the documentation tree.
/// Each version owns its own isolated set of pages and folders.
/// Versions can be reviewed, approved, published, and archived independently.
/// </summary>
public class DocVersion : AuditableEntity, ISoftDeletable, ITenantEntity
{
    /// <summary>The organization (tenant) this version belongs to</summary>
    public long OrganizationId { get; private set; }

    /// <summary>Foreign key to the parent Documentation container</summary>
    public long DocumentationId { get; private set; }

    /// <summary>Version number within the documentation container (1, 2, 3...)</summary>
    public int VersionNumber { get; private set; }

    /// <summary>Current lifecycle state of this version</summary>
    public DocVersionStatus Status { get; private set; }

    /// <summary>Visibility level controlling who can access this version</summary>
    public DocVisibility Visibility { get; private set; }

    /// <summary>If this version was cloned, the ID of the source version. Null for the initial version.</summary>
    public long? ClonedFromVersionId { get; private set; }

    /// <summary>When this version was published to the public portal. Null until published.</summary>
    public DateTime? PublishedAt { get; private set; }

    /// <summary>Denormalized JSON for full-text search across this version's pages</summary>
    public string? SearchIndex { get; private set; }

    /// <summary>When this version was approved for publishing. Null if not yet approved.</summary>
    public DateTime? ApprovedAt { get; private set; }

    /// <summary>User ID who approved this version for publishing. Null if not yet approved.</summary>
    public long? ApprovedBy { get; private set; }

    /// <summary>Returns true when this version can be edited (Draft or Review only)</summary>
    public bool IsMutable => Status is DocVersionStatus.Draft or DocVersionStatus.Review;

    /// <summary>
    /// These fields are written only by Delete.
    /// </summary>
    public bool IsDeleted { get; private set; }
    public DateTime? DeletedAt { get; private set; }
    public long? DeletedBy { get; private set; }

    /// <summary>Snapshot pages owned by this version</summary>
    public IReadOnlyCollection<DocPage> Pages => _pages.AsReadOnly();

    /// <summary>Snapshot folders owned by this version</summary>
    public IReadOnlyCollection<DocFolder> Folders => _folders.AsReadOnly();

    /// <summary>Tree items owned by this version.</summary>
    public IReadOnlyCollection<DocTreeItem> TreeItems => _treeItems.AsReadOnly();

    /// <summary>Stored API spec snapshots owned by this version.</summary>
    public IReadOnlyCollection<ApiSpecSnapshot> SpecSnapshots => _specSnapshots.AsReadOnly();

    /// <summary>Snippets owned by this version.</summary>
    public IReadOnlyCollection<DocSnippet> Snippets => _snippets.AsReadOnly();

    /// <summary>
    /// Backing lists behind the read-only views above. Callers can read them through those views
    /// but cannot change them.
    /// </summary>
    private readonly List<DocPage> _pages = [];
    private readonly List<DocFolder> _folders = [];
    private readonly List<DocTreeItem> _treeItems = [];
    private readonly List<ApiSpecSnapshot> _specSnapshots = [];
    private readonly List<DocSnippet> _snippets = [];

    /// <summary>
    /// Parameterless constructor for materialization only. New versions should come from Create.
    /// </summary>
    private DocVersion() { } // EF Core

    /// <summary>
    /// Creates a new draft version within a Documentation container.
    /// </summary>
    public static DocVersion Create(long documentationId, int versionNumber, long? clonedFromVersionId = null)
    {
        // Version numbers start at 1, so 0 and negative values throw. Uniqueness within the
        // container is not checked here.
        if (versionNumber < 1)
            throw new ArgumentOutOfRangeException(nameof(versionNumber), "Version number must be at least 1.");

        // Every new version starts as a Public Draft. OrganizationId is not set here.
        return new DocVersion
        {
            DocumentationId = documentationId,
            VersionNumber = versionNumber,
            Status = DocVersionStatus.Draft,
            Visibility = DocVisibility.Public,
            ClonedFromVersionId = clonedFromVersionId
        };
    }

    /// <summary>Submits this version for review (Draft → Review)</summary>
    public void SubmitForReview()
    {
        // Only Draft can move to Review. Any other state throws and changes nothing.
        if (Status != DocVersionStatus.Draft)
            throw new InvalidOperationException($"Only draft versions can be submitted for review.");
        Status = DocVersionStatus.Review;
    }

    /// <summary>Returns this version to draft state (Review → Draft)</summary>
    public void ReturnToDraft()
    {
        // The approval is cleared on the way back to Draft, so an approval given for one review
        // does not carry into the next.
        if (Status != DocVersionStatus.Review)
            throw new InvalidOperationException($"Only versions in review can be returned to draft.");
        Status = DocVersionStatus.Draft;
        ApprovedAt = null;
        ApprovedBy = null;
    }

    /// <summary>Publishes this version, making it available in the public portal (Review → Published)</summary>
    public void Publish()
    {
        // Only Review can move to Published. This method does not check ApprovedAt or ApprovedBy.
        if (Status != DocVersionStatus.Review)
            throw new InvalidOperationException($"Only versions in review can be published.");
        Status = DocVersionStatus.Published;
        PublishedAt = DateTime.UtcNow;
    }

    /// <summary>Archives this version — removes from portal but preserves data (Published → Archived)</summary>
    public void Archive()
    {
        // Archived is terminal here; no method moves a version out of it.
        if (Status != DocVersionStatus.Published)
            throw new InvalidOperationException($"Only published versions can be archived.");
        Status = DocVersionStatus.Archived;
    }

    /// <summary>Approves this version for publishing. Requires the version to be in Review status.</summary>
    public void Approve(long approvedByUserId)
    {
        // The status is left at Review. Approving again overwrites the approver and the time.
        if (Status != DocVersionStatus.Review)
            throw new InvalidOperationException($"Only versions in review can be approved.");
        ApprovedAt = DateTime.UtcNow;
        ApprovedBy = approvedByUserId;
    }

    /// <summary>Updates the visibility level for this version</summary>
    public void SetVisibility(DocVisibility visibility)
    {
        // No status guard, so visibility can change even on a Published or Archived version.
        Visibility = visibility;
    }

    /// <summary>Updates the search index for this version</summary>
    public void SetSearchIndex(string? searchIndex)
    {
        SearchIndex = searchIndex;
    }

    /// <summary>
    /// Throws if this version cannot be edited (Published or Archived).
    /// Call before any mutation to enforce immutability.
    /// </summary>
    public void EnsureMutable()
    {
        // Only Draft and Review can be edited; Published and Archived throw.
        if (!IsMutable)
            throw new InvalidOperationException($"Version v{VersionNumber} is {Status} and cannot be modified. Only Draft or Review versions can be edited.");
    }

    /// <summary>Soft delete this version</summary>
    public void Delete(long? deletedBy = null)
    {

        // There is no guard against repeat calls; a second call overwrites DeletedAt and
        // DeletedBy.
        IsDeleted = true;
        DeletedAt = DateTime.UtcNow;
        DeletedBy = deletedBy;
    }
}
