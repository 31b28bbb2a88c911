/*
 * Models a named folder inside a doc version, with an optional icon, description, section flag and
 * URL slug, plus a soft-delete state. Create checks the name and fills the slug from the name
 * through DocSlug.Generate. When a slug is passed, Create then replaces that slug through SetSlug,
 * so an explicit slug follows the same rules as a later change. Update treats each null argument
 * as "leave unchanged", and renaming never touches the slug.
 */
using Qualetro.Shared.Abstractions;

namespace Qualetro.Modules.Documentation.Domain.Entities;

public class DocFolder : AuditableEntity, ITenantEntity, ISoftDeletable
{
    public long OrganizationId { get; private set; }

    public long DocVersionId { get; private set; }

    public string Name { get; private set; } = null!;

    /// <summary>
    /// URL segment, generated from the name at creation unless one is given.
    /// </summary>
    public string Slug { get; private set; } = null!;

    public string? Icon { get; private set; }

    public string? Description { get; private set; }

    public bool IsSection { get; private set; }

    public bool IsDeleted { get; private set; }

    public DateTime? DeletedAt { get; private set; }

    public long? DeletedBy { get; private set; }

    private DocFolder() { }

    public static DocFolder Create(long docVersionId, string name, string? icon = null, string? description = null, bool isSection = false, string? slug = null)
    {
        // Length is checked before trimming, so surrounding spaces count toward the 100-character
        // limit.
        ArgumentException.ThrowIfNullOrWhiteSpace(name);

        if (name.Length > 100)
            throw new ArgumentException("Folder name cannot exceed 100 characters.", nameof(name));

        var folder = new DocFolder
        {
            DocVersionId = docVersionId,
            Name = name.Trim(),
            Slug = DocSlug.Generate(name, "folder"),
            Icon = icon,
            Description = description?.Trim(),
            IsSection = isSection
        };

        // An invalid explicit slug makes SetSlug throw, so Create fails instead of keeping the
        // generated slug.
        if (slug is not null)
            folder.SetSlug(slug);

        return folder;
    }

    public void Update(string? name, string? icon, string? description, bool? isSection = null)
    {
        if (name is not null)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(name);

            if (name.Length > 100)
                throw new ArgumentException("Folder name cannot exceed 100 characters.", nameof(name));

            Name = name.Trim();
        }

        // A whitespace-only icon or description clears the value to null, while null keeps the
        // current one; for example Update(null, " ", null) clears only Icon.
        if (icon is not null)
            Icon = string.IsNullOrWhiteSpace(icon) ? null : icon;

        if (description is not null)
            Description = string.IsNullOrWhiteSpace(description) ? null : description.Trim();

        if (isSection.HasValue)
            IsSection = isSection.Value;
    }

    public void Delete(long? deletedBy = null)
    {
        IsDeleted = true;
        DeletedAt = DateTime.UtcNow;
        DeletedBy = deletedBy;
    }

    public void SetSlug(string slug)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(slug);
        // Unlike the name, the slug is trimmed before its 100-character check.
        slug = slug.Trim();

        if (slug.Length > 100)
            throw new ArgumentException("Slug cannot exceed 100 characters.", nameof(slug));

        if (!DocSlug.IsValid(slug))
            throw new ArgumentException("Slug may only contain lowercase letters, numbers, and single hyphens.", nameof(slug));

        Slug = slug;
    }
}
