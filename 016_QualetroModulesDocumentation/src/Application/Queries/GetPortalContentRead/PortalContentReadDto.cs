namespace Qualetro.Modules.Documentation.Application.Queries.GetPortalContentRead;

/// <summary>
/// Unified documentation content read for one version: site, navigation,
/// reading order, pages, API references, theme CSS and image dimensions.
/// </summary>
public record PortalContentReadDto(
    Guid DocumentationPublicId,
    int VersionNumber,
    string VersionStatus,
    bool IsDefaultVersion,
    PortalSiteDto Site,
    PortalNavigationDto Navigation,
    IReadOnlyList<PortalPageLinkDto> ReadingOrder,
    IReadOnlyList<PortalPageContentDto> Pages,
    IReadOnlyList<PortalApiReferenceDto> ApiReferences,
    string ThemeCss,
    IReadOnlyDictionary<string, PortalImageDimensionsDto>? ImageDimensions = null);

/// <summary>Pixel dimensions of an authored image (E165G-B) — the reader emits width/height so it fits its own viewport and reserves layout space; carried per local source path from the same render.</summary>
public record PortalImageDimensionsDto(int Width, int Height);

/// <summary>
/// Thin page link used by the reading-order navigation: title + slug
/// relative to `currentVersion`. Distinct from the shared NavigationNodeDto
/// (mapped from strongly-typed links) because this progression is derived
/// from DocumentationPages.
/// </summary>
public record PortalPageLinkDto(string Title, string Slug);
