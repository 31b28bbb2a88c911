using Qualetro.Shared.Abstractions;

namespace Qualetro.Modules.Documentation.Domain.Entities;

public class DocPageRevision : AuditableEntity, ITenantEntity
{
    public long OrganizationId { get; private set; }

    public long DocPageId { get; private set; }

    public string Title { get; private set; } = null!;

    public string Content { get; private set; } = string.Empty;

    /// <summary>
    /// The page's structured content at the time of this revision. Null when
    /// the page had no structured form.
    /// </summary>
    public string? StructuredContent { get; private set; }

    /// <summary>
    /// The page's icon at the time of this revision.
    /// </summary>
    public string? Icon { get; private set; }

    private DocPageRevision() { }

    /// <summary>
    /// Copies the page as it is at call time, so take it before applying an edit if the revision is
    /// meant to hold the earlier state. Slug, page type and lock state are not recorded.
    /// </summary>
    public static DocPageRevision Create(DocPage page)
    {
        return new DocPageRevision
        {
            DocPageId = page.Id,
            OrganizationId = page.OrganizationId,
            Title = page.Title,
            Content = page.Content,
            StructuredContent = page.StructuredContent,
            Icon = page.Icon
        };
    }
}
