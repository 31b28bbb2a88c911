using Qualetro.Modules.Documentation.Domain.Enums;
using Qualetro.Shared.Abstractions;

namespace Qualetro.Modules.Documentation.Domain.Entities;

public class DocPage : AuditableEntity, ITenantEntity, ISoftDeletable
{
    public long OrganizationId { get; private set; }

    public long DocVersionId { get; private set; }

    public string Title { get; private set; } = null!;

    /// <summary>
    /// URL segment, generated from the title at creation unless one is given.
    /// Later title updates do not change it.
    /// </summary>
    public string Slug { get; private set; } = null!;

    /// <summary>
    /// The previous <see cref="Slug"/>, recorded when <see cref="SetSlug"/>
    /// changes it. Null for a page whose slug was set at creation.
    /// </summary>
    public string? LegacySlug { get; private set; }

    public DocPageType PageType { get; private set; }

    public string Content { get; private set; } = string.Empty;

    /// <summary>
    /// The structured form of the page's body, stored as a serialized string.
    /// Null when the page has none.
    /// </summary>
    public string? StructuredContent { get; private set; }

    /// <summary>
    /// An optional icon reference. Null when the page has no icon.
    /// </summary>
    public string? Icon { get; private set; }

    public bool IsLocked { get; private set; }

    public bool IsDeleted { get; private set; }

    public DateTime? DeletedAt { get; private set; }

    public long? DeletedBy { get; private set; }

    private DocPage() { }

    /// <summary>
    /// Unlike folders, a page title has no length check here.
    /// </summary>
    public static DocPage Create(long docVersionId, string title, string? content = null, DocPageType pageType = DocPageType.Custom, string? slug = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(title);

        var page = new DocPage
        {
            DocVersionId = docVersionId,
            Title = title.Trim(),
            Slug = DocSlug.Generate(title, "page"),
            Content = content ?? string.Empty,
            PageType = pageType
        };

        if (slug is not null)
        {
            // SetSlug records the generated slug as LegacySlug because it differs from the given
            // one; clearing it keeps a new page from having an old slug to redirect from.
            page.SetSlug(slug);
            page.LegacySlug = null;
        }

        return page;
    }

    /// <summary>
    /// Neither title nor content changes Slug, so existing links keep working after a rename.
    /// </summary>
    public void Update(string title, string content)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(title);

        Title = title.Trim();
        Content = content ?? string.Empty;
    }

    public void SetSlug(string slug)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(slug);
        slug = slug.Trim();

        // Pages allow 256 characters, where folders stop at 100.
        if (slug.Length > 256)
            throw new ArgumentException("Slug cannot exceed 256 characters.", nameof(slug));

        if (!DocSlug.IsValid(slug))
            throw new ArgumentException("Slug may only contain lowercase letters, numbers, and single hyphens.", nameof(slug));

        // Ordinal comparison means setting the same slug again keeps the earlier LegacySlug. Only
        // one previous slug is kept: after a to b to c, LegacySlug is b.
        if (!string.Equals(Slug, slug, StringComparison.Ordinal))
            LegacySlug = Slug;

        Slug = slug;
    }

    public void UpdateStructuredContent(string? structuredContent)
    {
        StructuredContent = structuredContent;
    }

    public void UpdateIcon(string? icon)
    {
        // Trimming only; an empty or blank icon is stored as an empty string, not null.
        Icon = icon?.Trim();
    }

    public void SetLocked(bool locked)
    {
        IsLocked = locked;
    }

    public void Delete(long? deletedBy = null)
    {
        IsDeleted = true;
        DeletedAt = DateTime.UtcNow;
        DeletedBy = deletedBy;
    }
}
