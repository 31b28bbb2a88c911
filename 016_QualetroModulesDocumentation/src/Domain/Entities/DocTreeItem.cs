/*
 * Places a page, folder or spec snapshot in a doc version's navigation tree, pointing at it with
 * ReferenceId and positioning it with ParentFolderId and SortOrder. The three factories differ
 * only in the Type they set, and Type tells which kind of record ReferenceId identifies. Move
 * changes both parent and position, while Reorder keeps the parent. Delete marks the item removed
 * without touching what it references.
 */
using Qualetro.Modules.Documentation.Domain.Enums;
using Qualetro.Shared.Abstractions;

namespace Qualetro.Modules.Documentation.Domain.Entities;

public class DocTreeItem : AuditableEntity, ITenantEntity, ISoftDeletable
{
    public long OrganizationId { get; private set; }

    public long DocVersionId { get; private set; }

    public DocTreeItemType Type { get; private set; }

    public long? ParentFolderId { get; private set; }

    public int SortOrder { get; private set; }

    /// <summary>
    /// Holds a page, folder or spec snapshot id depending on Type, so it must be read together with
    /// Type.
    /// </summary>
    public long ReferenceId { get; private set; }

    public bool IsDeleted { get; private set; }

    public DateTime? DeletedAt { get; private set; }

    public long? DeletedBy { get; private set; }

    private DocTreeItem() { }

    /// <summary>
    /// Defaults leave the item with no parent folder and sort order 0; nothing here checks that the
    /// ids exist or that sort orders are unique.
    /// </summary>
    public static DocTreeItem CreateForPage(long docVersionId, long pageId, long? parentFolderId = null, int sortOrder = 0)
    {
        return new DocTreeItem
        {
            DocVersionId = docVersionId,
            Type = DocTreeItemType.Page,
            ParentFolderId = parentFolderId,
            SortOrder = sortOrder,
            ReferenceId = pageId
        };
    }

    public static DocTreeItem CreateForFolder(long docVersionId, long folderId, long? parentFolderId = null, int sortOrder = 0)
    {
        return new DocTreeItem
        {
            DocVersionId = docVersionId,
            Type = DocTreeItemType.Folder,
            ParentFolderId = parentFolderId,
            SortOrder = sortOrder,
            ReferenceId = folderId
        };
    }

    public static DocTreeItem CreateForSpecSnapshot(long docVersionId, long specSnapshotId, long? parentFolderId = null, int sortOrder = 0)
    {
        return new DocTreeItem
        {
            DocVersionId = docVersionId,
            Type = DocTreeItemType.SpecSnapshot,
            ParentFolderId = parentFolderId,
            SortOrder = sortOrder,
            ReferenceId = specSnapshotId
        };
    }

    public void Move(long? parentFolderId, int sortOrder)
    {
        ParentFolderId = parentFolderId;
        SortOrder = sortOrder;
    }

    public void Reorder(int sortOrder)
    {
        SortOrder = sortOrder;
    }

    public void Delete(long? deletedBy = null)
    {
        IsDeleted = true;
        DeletedAt = DateTime.UtcNow;
        DeletedBy = deletedBy;
    }
}
