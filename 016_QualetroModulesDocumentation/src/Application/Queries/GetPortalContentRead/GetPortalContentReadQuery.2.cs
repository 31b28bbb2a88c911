using Qualetro.Modules.Documentation.Application.Services;
using Qualetro.Modules.Shared.CQRS;

namespace Qualetro.Modules.Documentation.Application.Queries.GetPortalContentRead;

/// <summary>
/// Sidebar payload + an optional full page body for one section / environment
/// as it was at a specific release version's <c>reached_at</c> point. Powers
/// release-week diffs, rollback drills, and support copy that must match the
/// version the customer was actually running.
/// </summary>
/// <param name="IncludePageContent">
/// When false, the returned payload omits the heavyweight <c>page</c> body
/// so the sidebar can be refreshed alongside a different page selection
/// cheaply. When true and <see cref="PageSlug"/> or <see cref="PageId"/> is
/// supplied, the page body is resolved from the release-version walker.
/// </param>
public record GetPortalContentReadQuery(
    string Section,
    string? Environment,
    Guid? ReleaseVersionId,
    string? PageSlug,
    Guid? PageId,
    bool IncludePageContent) : IQuery<PortalContentReadPayloadDto>
{
    /// <summary>
    /// Convenience overload preserving the historical caller shape:
    /// <c>(section, environment, releaseVersionId, pageSlug)</c>. Defaults the
    /// new optional knobs to the previous behavior (no PageId, no body).
    /// </summary>
    public GetPortalContentReadQuery(
        string section,
        string? environment,
        Guid? releaseVersionId,
        string? pageSlug)
        : this(section, environment, releaseVersionId, pageSlug, PageId: null, IncludePageContent: false)
    {
    }
}

/// <summary>
/// Environment is a non-nullable string here, while the query's Environment is optional, so the
/// handler must fill in a concrete name before building this payload. ReleaseVersionId stays
/// nullable and is null for an unpinned read.
/// </summary>
public record PortalContentReadPayloadDto(
    string Section,
    string Environment,
    Guid? ReleaseVersionId,
    PortalPageContentDto? Page,
    IReadOnlyList<PortalSidebarGroupDto> Sidebar,
    IReadOnlyList<PortalApiReferenceSidebarNodeDto> ApiReferenceSidebar,
    IReadOnlyList<PortalEnvironmentDto> Environments);

/// <summary>
/// One entry per environment offered for the section. BaseUrl is plain text and carries no format
/// check in this record.
/// </summary>
public record PortalEnvironmentDto(string Name, string BaseUrl);

/// <summary>
/// Page body payload (Tiptap JSON + rendered markdown). Mirrors the shape the
/// frontend page controller already consumes so older clients keep working.
/// </summary>
public record PortalPageContentDto(
    Guid Id,
    string Slug,
    string Title,
    string PageType,
    string Icon,
    string Content,
    string? StructuredContent,
    IReadOnlyList<PortalPageLinkDto> Breadcrumbs,
    DateTime? ModifiedAt,
    string? LegacySlug = null);

/// <summary>
/// One API spec's restore payload, as a typed DTO so the frontend can hydrate
/// it per spec slug.
/// </summary>
public record PortalApiReferenceDto(
    Guid Id,
    string SpecName,
    string Slug,
    int EndpointCount,
    bool PlaygroundEnabled,
    string OpenApiJson,
    IReadOnlyList<PortalDeprecationDto>? Deprecations = null,
    IReadOnlyList<string>? EndpointSortOrders = null,
    IReadOnlyList<string>? TagSortOrders = null,
    IReadOnlyDictionary<string, string>? FolderDescriptions = null,
    IReadOnlyList<string>? LegacySlugs = null);
