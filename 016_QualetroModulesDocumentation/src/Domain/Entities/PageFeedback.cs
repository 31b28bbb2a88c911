using Qualetro.Shared.Abstractions;

namespace Qualetro.Modules.Documentation.Domain.Entities;

/// <summary>Records a user upvote or downvote on a published doc page.</summary>
public class PageFeedback : Entity, ITenantEntity
{
    /// <inheritdoc />
    public long OrganizationId { get; private set; }

    /// <summary>Target page in a static <see cref="Documentation"/>. Null for ApiReference rows.</summary>
    public long? DocPageId { get; private set; }

    /// <summary>Target mirrored-OpenAPI endpoint row. Null for static-page rows.</summary>
    public long? ApiSpecSnapshotId { get; private set; }

    /// <summary>OpenAPI HTTP method. Set only on ApiReference rows.</summary>
    public string? EndpointMethod { get; private set; }

    /// <summary>OpenAPI endpoint path. Set only on ApiReference rows.</summary>
    public string? EndpointPath { get; private set; }

    /// <summary>Parent documentation.</summary>
    public long DocumentationId { get; private set; }

    /// <summary>True for thumbs-up, false for thumbs-down.</summary>
    public bool IsPositive { get; private set; }

    /// <summary>Optional free-text comment.</summary>
    public string? Comment { get; private set; }

    /// <summary>Hash of the submitter's IP address for anonymous deduplication.</summary>
    public string IpHash { get; private set; } = null!;

    /// <summary>UTC timestamp when the feedback was recorded.</summary>
    public DateTime CreatedAt { get; private set; }

    /// <summary>Navigation back to the page for static-page rows.</summary>
    public DocPage? DocPage { get; private set; }

    /// <summary>Navigation back to the endpoint row for ApiReference rows.</summary>
    public ApiSpecSnapshot? ApiSpecSnapshot { get; private set; }

    /// <summary>Navigation back to the parent documentation.</summary>
    public Documentation Documentation { get; private set; } = null!;

    /// <summary>
    /// Rows target either a static page or an API endpoint, never both, and the factory used
    /// decides which set of columns is filled.
    /// </summary>
    private PageFeedback() { } // EF Core

    /// <summary>Creates a new static-page feedback record.</summary>
    public static PageFeedback Create(long docPageId, long documentationId, bool isPositive, string? comment,
        string ipHash, long organizationId)
    {
        // Only the page identifier is set; snapshot, method and path stay null, which marks this
        // as a static-page row. The comment is trimmed, and a null comment stays null.
        return new PageFeedback
        {
            OrganizationId = organizationId,
            DocPageId = docPageId,
            DocumentationId = documentationId,
            IsPositive = isPositive,
            Comment = comment?.Trim(),
            IpHash = ipHash,
            CreatedAt = DateTime.UtcNow
        };
    }

    /// <summary>Creates a feedback record for a mirrored OpenAPI endpoint.</summary>
    public static PageFeedback CreateForApiReference(
        long apiSpecSnapshotId,
        long documentationId,
        string endpointMethod,
        string endpointPath,
        bool isPositive,
        string? comment,
        string ipHash,
        long organizationId)
    {
        // Sets the snapshot, method and path but leaves the page identifier null. Method and path
        // are stored exactly as passed, with no trimming or case folding.
        return new PageFeedback
        {
            OrganizationId = organizationId,
            ApiSpecSnapshotId = apiSpecSnapshotId,
            DocumentationId = documentationId,
            EndpointMethod = endpointMethod,
            EndpointPath = endpointPath,
            IsPositive = isPositive,
            Comment = comment?.Trim(),
            IpHash = ipHash,
            CreatedAt = DateTime.UtcNow
        };
    }
}
