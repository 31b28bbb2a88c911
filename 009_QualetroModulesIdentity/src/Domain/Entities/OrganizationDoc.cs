using Qualetro.Modules.Identity.Domain.Enums;
using Qualetro.Shared.Abstractions;
using Qualetro.Shared.Enums;
using Qualetro.Shared.Text;

namespace Qualetro.Modules.Identity.Domain.Entities;

/// <summary>
/// An organization-wide document (getting started, authentication, ...) shown in the private app,
/// the public portal or both. Slug is unique within the organization; Order sorts the list.
/// </summary>
public class OrganizationDoc : AuditableEntity, ISoftDeletable, ITenantEntity
{
    public long OrganizationId { get; private set; }
    public OrganizationDocType Type { get; private set; }
    public string Title { get; private set; } = null!;
    public string Slug { get; private set; } = null!;
    public string Content { get; private set; } = null!;
    public DocVisibility Visibility { get; private set; }
    public bool IsPublished { get; private set; }
    public DateTime? PublishedAt { get; private set; }
    public int Order { get; private set; }

    public bool IsDeleted { get; private set; }
    public DateTime? DeletedAt { get; private set; }
    public long? DeletedBy { get; private set; }

    private OrganizationDoc() { }

    /// <summary>Creates an unpublished doc whose slug comes from the title ("doc" when none is left).</summary>
    public static OrganizationDoc Create(
        long organizationId,
        OrganizationDocType type,
        string title,
        string content,
        DocVisibility visibility)
        => CreateWithSlug(organizationId, type, title, SlugGenerator.Generate(title, "doc"), content, visibility);

    public static OrganizationDoc CreateWithSlug(
        long organizationId,
        OrganizationDocType type,
        string title,
        string slug,
        string content,
        DocVisibility visibility)
    {
        return new OrganizationDoc
        {
            OrganizationId = organizationId,
            Type = type,
            Title = title.Trim(),
            Slug = slug,
            Content = content,
            Visibility = visibility,
        };
    }

    public void SetOrder(int order) => Order = order;

    /// <summary>Replaces title, content and visibility; the slug is kept.</summary>
    public void Update(string title, string content, DocVisibility visibility)
    {
        Title = title.Trim();
        Content = content;
        Visibility = visibility;
    }

    public void Publish()
    {
        IsPublished = true;
        PublishedAt = DateTime.UtcNow;
    }

    public void Unpublish() => IsPublished = false;

    public void Delete(long? userId = null)
    {
        IsDeleted = true;
        DeletedAt = DateTime.UtcNow;
        DeletedBy = userId;
    }
}
