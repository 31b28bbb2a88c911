namespace Qualetro.Modules.Documentation.Domain.Entities;

using Qualetro.Modules.Documentation.Domain.Enums;
using Qualetro.Shared.Abstractions;

/// <summary>
/// Organisation-wide doc templates used to seed pages of a matching
/// <see cref="DocPageType"/> when a new documentation is created.
/// </summary>
public class OrgDocTemplate : AuditableEntity, ISoftDeletable, ITenantEntity
{
    /// <inheritdoc />
    public long OrganizationId { get; private set; }

    /// <summary>The semantic page type this template seeds. Set at creation; not updatable.</summary>
    public DocPageType PageType { get; private set; }

    /// <summary>Human-readable template name shown in the org-admin templates list.</summary>
    public string Name { get; private set; }

    /// <summary>Markdown body copied into the seeded page on documentation creation.</summary>
    public string Content { get; private set; } = string.Empty;

    /// <summary>Optional descriptive note shown to template authors.</summary>
    public string? Description { get; private set; }

    /// <summary>Sort order applied to seeded pages when multiple templates emit pages into the same nav section.</summary>
    public int SortOrder { get; private set; }

    /// <inheritdoc />
    public bool IsDeleted { get; private set; }

    /// <inheritdoc />
    public DateTime? DeletedAt { get; private set; }

    /// <inheritdoc />
    public long? DeletedBy { get; private set; }

    // EF Core constructor
    private OrgDocTemplate()
    {
    }

    /// <summary>
    /// Creates a new org-admin doc template.
    /// </summary>
    public static OrgDocTemplate Create(
        long organizationId,
        DocPageType pageType,
        string name,
        string content,
        string? description = null,
        int sortOrder = 0)
    {
        // Only the name is validated; a null content becomes an empty body rather than an error,
        // and a null description stays null.
        ArgumentException.ThrowIfNullOrWhiteSpace(name);

        // Name and description are trimmed before storing, so lookups and uniqueness checks see
        // the trimmed name. Page type and organisation are fixed here and no method changes them
        // later.
        return new OrgDocTemplate
        {
            OrganizationId = organizationId,
            PageType = pageType,
            Name = name.Trim(),
            Content = content ?? string.Empty,
            Description = description?.Trim(),
            SortOrder = sortOrder
        };
    }

    /// <summary>Updates the editable fields. <c>PageType</c> and <c>OrganizationId</c> are immutable after creation.</summary>
    public void Update(string name, string content, string? description = null)
    {
        // Same rule as creation: a blank or whitespace-only name throws before any field is
        // touched, so a failed update leaves the template unchanged.
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        Name = name.Trim();
        Content = content ?? string.Empty;
        Description = description?.Trim();
    }

    /// <summary>Soft-deletes the template.</summary>
    public void Delete(long? deletedBy = null)
    {
        // Soft delete only sets the flags; calling it again overwrites the timestamp and deleter
        // rather than throwing.
        IsDeleted = true;
        DeletedAt = DateTime.UtcNow;
        DeletedBy = deletedBy;
    }
}
