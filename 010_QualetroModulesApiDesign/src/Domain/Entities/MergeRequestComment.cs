/*
 * Stores a comment on a merge request. A comment is either general or inline; an inline comment is
 * anchored to an entity type, the entity's public id and an optional field. ParentCommentId
 * threads replies under another comment. After creation, only the content can be edited, and
 * Delete soft-deletes the comment.
 */
using Qualetro.Shared.Abstractions;

namespace Qualetro.Modules.ApiDesign.Domain.Entities;

public class MergeRequestComment : AuditableEntity, ISoftDeletable, ITenantEntity
{
    public long OrganizationId { get; private set; }

    public string Content { get; private set; } = null!;

    // Merge request context
    public long MergeRequestId { get; private set; }

    // For inline comments
    public string? EntityType { get; private set; }
    public Guid? EntityPublicId { get; private set; }
    public string? Field { get; private set; }

    // For threading
    public long? ParentCommentId { get; private set; }

    /// <summary>
    /// No method in this class adds to this list.
    /// </summary>
    private readonly List<MergeRequestComment> _replies = [];
    public IReadOnlyCollection<MergeRequestComment> Replies => _replies.AsReadOnly();

    public bool IsDeleted { get; private set; }
    public DateTime? DeletedAt { get; private set; }
    public long? DeletedBy { get; private set; }

    private MergeRequestComment() { }

    public static MergeRequestComment Create(
        long mergeRequestId,
        string content,
        long? parentCommentId = null)
    {
        // The content is stored trimmed. The parent id is not checked to belong to the same merge
        // request.
        ArgumentException.ThrowIfNullOrWhiteSpace(content);

        return new MergeRequestComment
        {
            MergeRequestId = mergeRequestId,
            Content = content.Trim(),
            ParentCommentId = parentCommentId
        };
    }

    public static MergeRequestComment CreateInline(
        long mergeRequestId,
        string content,
        string entityType,
        Guid entityPublicId,
        string? field = null,
        long? parentCommentId = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(content);
        // The entity type must not be blank but is stored untrimmed; field is stored exactly as
        // given.
        ArgumentException.ThrowIfNullOrWhiteSpace(entityType);

        return new MergeRequestComment
        {
            MergeRequestId = mergeRequestId,
            Content = content.Trim(),
            EntityType = entityType,
            EntityPublicId = entityPublicId,
            Field = field,
            ParentCommentId = parentCommentId
        };
    }

    /// <summary>
    /// Only the content changes; the anchor, the parent and the merge request stay fixed after
    /// creation.
    /// </summary>
    public void Update(string content)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(content);
        Content = content.Trim();
    }

    /// <summary>
    /// The soft delete keeps the content and leaves any replies untouched.
    /// </summary>
    public void Delete(long? deletedBy = null)
    {
        IsDeleted = true;
        DeletedAt = DateTime.UtcNow;
        DeletedBy = deletedBy;
    }
}
