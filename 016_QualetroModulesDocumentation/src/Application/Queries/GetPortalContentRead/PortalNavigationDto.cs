using System.Text.Json.Serialization;

namespace Qualetro.Modules.Documentation.Application.Queries.GetPortalContentRead;

/// <summary>
/// Portal sidebar navigation shape per ADR-034 §2.4.
/// Two-level tree: NavSectionDto → NavItemDto with optional children.
///
/// Sections are stored in <c>DocsNavigation</c> with
/// <c>Type = DocsNavItemType.Section</c>; endpoint items in the same
/// aggregate carry Type = Endpoint; inline documents Type = Document.
/// The handler reads those rows and projects them to this shape.
/// </summary>
public record PortalNavigationDto(
    IReadOnlyList<PortalNavSectionDto> Sections,
    IReadOnlyList<PortalNavItemDto> Items);  // Items listed outside any section

/// <summary>
/// One sidebar section; its Items form the first level, and any deeper nesting hangs off each
/// item's Children rather than further sections.
/// </summary>
public record PortalNavSectionDto(
    string Title,
    string Slug,
    string? Icon,
    string Type,                       // "section"
    string? LandingSlug,               // The doc page shown when the section is opened empty
    bool IsDefault,                    // "Get Started" — sticky at top of sidebar
    IReadOnlyList<PortalNavItemDto> Items);

/// <summary>
/// One sidebar entry, either a document page or an endpoint. Children is not nullable, so a leaf
/// item carries an empty list, which keeps tree walks free of null checks. Anchor, FolderPath and
/// LegacySlugs default to null, so callers built before these were added still compile. Legacy
/// slugs are matched only when a requested slug matches no current Slug, so a legacy entry never
/// overrides a live page. For example, an old slug listed under one item redirects to that item's
/// Slug only while no item currently uses the old slug.
/// </summary>
public record PortalNavItemDto(
    string Title,
    string Slug,
    string Type,                       // "document" | "endpoint"
    string? Icon,
    string? PageType,                  // "EndpointDocs" | "Guide" | "Reference" | "Changelog" | "Tutorial"
    string? HttpMethod,                // GET / POST / etc for endpoint items
    int? EndpointCount,                // For endpoint folders (count of child endpoints)
    string? LandingSlug,
    IReadOnlyList<PortalNavItemDto> Children,
    string? Anchor = null,
    string? FolderPath = null,

    // ADR-037 §5.5 — old slugs that 301-redirect to this item's current Slug.
    // Populated from navigation.yaml `legacy_slugs:` entries (ADR-035 §5.2). The
    // frontend client-side router and the backend HTML controller both consult
    // this list when a request lands on a slug that doesn't match any item's
    // current `Slug`, so links from older source docs land on
    // the new canonical page instead of 404'ing.
    IReadOnlyList<string>? LegacySlugs = null
);

/// <summary>
/// One entry from the <c>documentation.deprecations</c>
/// extension block, projected for the My API Docs sidebar.
/// <para>
/// Why this exists: previously a deprecated endpoint was only visually annotated
/// (a Deprecated badge) when the push ran with
/// <c>deprecated_mode: mark</c>. The badge survives a re-push but lives in the
/// upstream-overlap DocsContentRead row, not on the My API Docs entity, so a
/// rename-style migration leaves the old path rendering as if it had no sunset
/// notice. Promoting <c>documentation.deprecations</c> to a first-class entity
/// fixes that — each entry can also carry a <see cref="MigrationGuide"/> and
/// drive a Help-center article via cross-links.
/// </para>
/// <para>
/// <b>Phase values</b> (mirrors <c>EndpointDeprecationPhase</c>):
/// "announced" → "beta" → "sunset" → "removed". The renderer picks
/// chip styling off the phase; the Portal renderer treats unknown values
/// as "deprecated".
/// </para>
/// </summary>
public record PortalDeprecationDto(
    string EntityType,                     // "Endpoint" | "WebhookEvent" | "Operation"
    string Method,                         // HTTP verb for endpoints, empty for non-endpoints
    string Path,                           // OpenAPI path (or canonical key for non-endpoints)
    string Phase,                          // "announced" | "beta" | "sunset" | "removed"
    DateTimeOffset SunsetAt,
    string? MigrationGuide,                // Long-form narrative; rendered as a blockquote
    string? SuccessorMethod,
    string? SuccessorPath,
    string? SuccessorSpecName,             // SuccessorPath's OpenAPI spec tag, for cross-module link
    bool SuccessorInSameSpec);             // True → SPA can render internal nav; else external link
