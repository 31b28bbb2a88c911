using Qualetro.Shared.Abstractions;

namespace Qualetro.Modules.Documentation.Domain.Entities;

/// <summary>Daily page view aggregation per documentation page.</summary>
public class PortalPageView : Entity, ITenantEntity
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

    /// <summary>Calendar date of the view bucket.</summary>
    public DateOnly ViewDate { get; private set; }

    /// <summary>Total pageview count for the day.</summary>
    public int ViewCount { get; private set; }

    /// <summary>Unique visitor count for the day.</summary>
    public int UniqueVisitors { get; private set; }

    /// <summary>Navigation back to the page for static-page rows.</summary>
    public DocPage? DocPage { get; private set; }

    /// <summary>Navigation back to the endpoint row for ApiReference rows.</summary>
    public ApiSpecSnapshot? ApiSpecSnapshot { get; private set; }

    /// <summary>Navigation back to the parent documentation.</summary>
    public Documentation Documentation { get; private set; } = null!;

    /// <summary>
    /// Each row is a daily bucket for one target, either a page or an endpoint, and both counters
    /// are bumped in place through IncrementView.
    /// </summary>
    private PortalPageView() { } // EF Core

    /// <summary>Creates a new page view aggregation record.</summary>
    public static PortalPageView Create(long docPageId, long documentationId, DateOnly viewDate, long organizationId)
    {
        // Counters start at 0 rather than 1, so the first view must also go through IncrementView.
        return new PortalPageView
        {
            OrganizationId = organizationId,
            DocPageId = docPageId,
            DocumentationId = documentationId,
            ViewDate = viewDate,
            ViewCount = 0,
            UniqueVisitors = 0
        };
    }

    /// <summary>Creates a new page view aggregation record for a mirrored OpenAPI endpoint.</summary>
    public static PortalPageView CreateForApiReference(
        long apiSpecSnapshotId,
        long documentationId,
        string endpointMethod,
        string endpointPath,
        DateOnly viewDate,
        long organizationId)
    {
        // API rows leave the page identifier null and identify their target by snapshot, method
        // and path.
        return new PortalPageView
        {
            OrganizationId = organizationId,
            ApiSpecSnapshotId = apiSpecSnapshotId,
            DocumentationId = documentationId,
            EndpointMethod = endpointMethod,
            EndpointPath = endpointPath,
            ViewDate = viewDate,
            ViewCount = 0,
            UniqueVisitors = 0
        };
    }

    /// <summary>Increments the view count and optionally the unique visitor count.</summary>
    public void IncrementView(bool isUnique)
    {
        // Every call adds one view, and only calls flagged unique add a visitor, so UniqueVisitors
        // never exceeds ViewCount. The counts are plain int increments with no overflow check.
        ViewCount++;
        if (isUnique)
            UniqueVisitors++;
    }
}
