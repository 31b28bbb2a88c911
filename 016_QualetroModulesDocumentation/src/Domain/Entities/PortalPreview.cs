using Qualetro.Modules.Documentation.Domain.Enums;
using Qualetro.Shared.Abstractions;

namespace Qualetro.Modules.Documentation.Domain.Entities;

/// <summary>Developer preview record for rendering a documentation version before deployment.</summary>
public class PortalPreview : AuditableEntity, ITenantEntity
{
    /// <inheritdoc />
    public long OrganizationId { get; private set; }

    /// <summary>Identifier of the parent documentation.</summary>
    public long DocumentationId { get; private set; }

    /// <summary>Identifier of the version.</summary>
    public long DocVersionId { get; private set; }

    /// <summary>Lifecycle status of the preview build.</summary>
    public PortalPreviewStatus Status { get; private set; }

    /// <summary>Path to rendered preview in storage. Null until Ready.</summary>
    public string? PreviewPath { get; private set; }

    /// <summary>When the preview expires. Null until Ready.</summary>
    public DateTime? ExpiresAt { get; private set; }

    /// <summary>Total pages included in preview. Zero until Ready.</summary>
    public int PageCount { get; private set; }

    /// <summary>Error message if render failed. Null unless Failed.</summary>
    public string? ErrorMessage { get; private set; }

    /// <summary>Navigation to parent.</summary>
    public Documentation Documentation { get; private set; } = null!;

    /// <summary>Navigation to version.</summary>
    public DocVersion DocVersion { get; private set; } = null!;

    /// <summary>
    /// Lifecycle is Queued, then Rendering, then Ready or Failed. Path, expiry and page count are
    /// filled only on reaching Ready.
    /// </summary>
    private PortalPreview() { } // EF Core

    /// <summary>Creates a new portal preview record.</summary>
    public static PortalPreview Create(long documentationId, long docVersionId)
    {
        // Organisation is not set here. Status starts at Queued.
        return new PortalPreview
        {
            DocumentationId = documentationId,
            DocVersionId = docVersionId,
            Status = PortalPreviewStatus.Queued
        };
    }

    /// <summary>Marks the preview as rendering.</summary>
    public void Start()
    {
        // Only a Queued preview can begin rendering, so a second start throws.
        if (Status != PortalPreviewStatus.Queued)
            throw new InvalidOperationException($"Cannot start a preview with status '{Status}'. Only Queued previews can be started.");

        Status = PortalPreviewStatus.Rendering;
    }

    /// <summary>Marks the preview as ready with the rendered output.</summary>
    public void Complete(string previewPath, DateTime expiresAt, int pageCount)
    {
        // Ready requires Rendering. The expiry is stored exactly as passed, and no check here
        // enforces it.
        if (Status != PortalPreviewStatus.Rendering)
            throw new InvalidOperationException($"Cannot complete a preview with status '{Status}'. Only Rendering previews can be completed.");

        Status = PortalPreviewStatus.Ready;
        PreviewPath = previewPath;
        ExpiresAt = expiresAt;
        PageCount = pageCount;
    }

    /// <summary>Marks the preview as failed with error detail.</summary>
    public void Fail(string errorMessage)
    {
        // Failure is allowed from Queued as well as Rendering, unlike builds, so a preview can
        // fail before it ever starts. Ready and Failed are final.
        if (Status != PortalPreviewStatus.Queued && Status != PortalPreviewStatus.Rendering)
            throw new InvalidOperationException($"Cannot fail a preview with status '{Status}'. Only Queued or Rendering previews can be failed.");

        Status = PortalPreviewStatus.Failed;
        ErrorMessage = errorMessage;
    }
}
