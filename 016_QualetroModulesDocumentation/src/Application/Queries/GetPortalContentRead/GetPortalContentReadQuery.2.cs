namespace Qualetro.Modules.Documentation.Application.Queries.GetPortalContentRead;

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
