/*
 * Records an image's file name and pixel size for a documentation, with a UTC creation time set in
 * Create, which stores its arguments as given.
 */
using Qualetro.Shared.Abstractions;

namespace Qualetro.Modules.Documentation.Domain.Entities;

public class DocImage : Entity, ITenantEntity
{
    public long OrganizationId { get; private set; }

    public long DocumentationId { get; private set; }

    public string FileName { get; private set; } = null!;

    public int Width { get; private set; }

    public int Height { get; private set; }

    public DateTime CreatedAt { get; private set; }

    private DocImage() { }

    /// <summary>
    /// Takes documentationId before organizationId, the reverse of the property order, so
    /// positional callers must keep that order.
    /// </summary>
    public static DocImage Create(
        long documentationId,
        long organizationId,
        string fileName,
        int width,
        int height)
    {
        return new DocImage
        {
            OrganizationId = organizationId,
            DocumentationId = documentationId,
            FileName = fileName,
            Width = width,
            Height = height,
            CreatedAt = DateTime.UtcNow
        };
    }
}
