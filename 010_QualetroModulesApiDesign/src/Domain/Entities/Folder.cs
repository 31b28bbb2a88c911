/*
 * Represents a named node in an endpoint navigation tree, nested through ParentFolderId, with
 * child folders and endpoints held as in-memory collections. Create and Update apply the same name
 * rules: not blank, at most 100 characters, and stored trimmed. Update treats null as "leave
 * unchanged", and MoveTo gives the folder a new parent. CloneForBranch copies the folder into a
 * branch as a top-level folder linked back through SourceEntityId.
 */
using Qualetro.Shared.Abstractions;

namespace Qualetro.Modules.ApiDesign.Domain.Entities;

/// <summary>
/// Folder entity for grouping endpoints in the navigation tree (supports nested folders)
/// </summary>
public class Folder : AuditableEntity, ISoftDeletable, IBranchableEntity
{
    public long OrganizationId { get; private set; }
    public long ApiSpecificationId { get; private set; }
    /// <summary>Link to the specification version that owns this folder.</summary>
    public long? SpecVersionId { get; private set; }
    public string Name { get; private set; } = string.Empty;
    public string? Icon { get; private set; }
    public long? ParentFolderId { get; private set; }
    public int SortOrder { get; private set; }
    public long? BranchId { get; private set; }
    public long? SourceEntityId { get; private set; }

    // Navigation
    private readonly List<Folder> _childFolders = new();
    public IReadOnlyCollection<Folder> ChildFolders => _childFolders.AsReadOnly();

    private readonly List<Endpoint> _endpoints = new();
    public IReadOnlyCollection<Endpoint> Endpoints => _endpoints.AsReadOnly();

    // Soft delete
    public bool IsDeleted { get; private set; }
    public DateTime? DeletedAt { get; private set; }
    public long? DeletedBy { get; private set; }

    private Folder() { }

    public static Folder Create(
        long apiSpecificationId,
        string name,
        string? icon = null,
        long? parentFolderId = null,
        int sortOrder = 0,
        long? specVersionId = null,
        long? branchId = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        // The length check counts the untrimmed name, so surrounding spaces count toward the 100.
        // A name of 98 letters with one space on each side has length 100, so it passes and is
        // stored as 98 letters.
        if (name.Length > 100) throw new ArgumentException("Folder name cannot exceed 100 characters.", nameof(name));

        return new Folder
        {
            ApiSpecificationId = apiSpecificationId,
            SpecVersionId = specVersionId,
            Name = name.Trim(),
            Icon = icon?.Trim(),
            ParentFolderId = parentFolderId,
            SortOrder = sortOrder,
            BranchId = branchId
        };
    }

    public void SetSpecVersion(long specVersionId) => SpecVersionId = specVersionId;

    /// <summary>
    /// null for either argument keeps the current value, so Update(null, "folder") changes only the
    /// icon.
    /// </summary>
    public void Update(string? name, string? icon)
    {
        if (name is not null)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(name);
            if (name.Length > 100) throw new ArgumentException("Folder name cannot exceed 100 characters.", nameof(name));
            Name = name.Trim();
        }

        if (icon is not null)
            Icon = string.IsNullOrWhiteSpace(icon) ? null : icon.Trim();
    }

    /// <summary>
    /// Passing null makes this a top-level folder.
    /// </summary>
    public void MoveTo(long? parentFolderId) => ParentFolderId = parentFolderId;

    public void UpdateSortOrder(int sortOrder) => SortOrder = sortOrder;

    public void Delete(long? deletedBy = null)
    {
        IsDeleted = true;
        DeletedAt = DateTime.UtcNow;
        DeletedBy = deletedBy;
    }

    /// <summary>
    /// These methods fill only the in-memory navigation lists. They do not change the child
    /// folder's ParentFolderId or the endpoint's FolderId.
    /// </summary>
    internal void AddChildFolder(Folder childFolder) => _childFolders.Add(childFolder);
    internal void AddEndpoint(Endpoint endpoint) => _endpoints.Add(endpoint);

    /// <summary>
    /// ParentFolderId is cleared, so the copy starts at the top level of the branch. Child folders
    /// and endpoints are not copied with it.
    /// </summary>
    public Folder CloneForBranch(long branchId)
    {
        return new Folder
        {
            ApiSpecificationId = ApiSpecificationId,
            SpecVersionId = SpecVersionId,
            Name = Name,
            Icon = Icon,
            ParentFolderId = null,
            SortOrder = SortOrder,
            BranchId = branchId,
            SourceEntityId = Id
        };
    }
}
