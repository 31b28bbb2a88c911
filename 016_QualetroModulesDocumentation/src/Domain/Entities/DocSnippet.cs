/*
 * Holds a named, reusable block of content for a doc version, with a slug tied to the name and a
 * soft-delete state. Both Create and Update derive the slug from the untrimmed name through
 * GenerateSlug, so every rename also changes the slug.
 */
using Qualetro.Shared.Abstractions;

namespace Qualetro.Modules.Documentation.Domain.Entities;

public class DocSnippet : AuditableEntity, ITenantEntity, ISoftDeletable
{
    public long OrganizationId { get; private set; }

    public long DocVersionId { get; private set; }

    public string Name { get; private set; } = null!;

    public string Slug { get; private set; } = null!;

    public string Content { get; private set; } = string.Empty;

    public string? Description { get; private set; }

    public bool IsDeleted { get; private set; }

    public DateTime? DeletedAt { get; private set; }

    public long? DeletedBy { get; private set; }

    private DocSnippet() { }

    public static DocSnippet Create(long docVersionId, string name, string content, string? description = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);

        return new DocSnippet
        {
            DocVersionId = docVersionId,
            Name = name.Trim(),
            Slug = GenerateSlug(name),
            Content = content ?? string.Empty,
            Description = description?.Trim()
        };
    }

    public void Update(string name, string content, string? description = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);

        Name = name.Trim();
        Slug = GenerateSlug(name);
        Content = content ?? string.Empty;
        // Passing no description clears it, since null is assigned rather than ignored.
        Description = description?.Trim();
    }

    public void Delete(long? deletedBy = null)
    {
        // Each call overwrites DeletedAt and DeletedBy, so deleting twice keeps the later time.
        IsDeleted = true;
        DeletedAt = DateTime.UtcNow;
        DeletedBy = deletedBy;
    }

    /// <summary>
    /// Delegates to the shared SlugGenerator with the fixed second argument "snippet".
    /// </summary>
    private static string GenerateSlug(string name) =>
        Qualetro.Shared.Text.SlugGenerator.Generate(name, "snippet");
}
