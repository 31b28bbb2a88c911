/*
 * Assembles the read model for one documentation version's public portal. The navigation tree is
 * built first and reused for the reading order, each page's breadcrumbs and the mapped navigation,
 * so all three agree. Pages get their snippets resolved, image sizes come from one query, each
 * spec snapshot becomes an API reference with optional deprecations, and playground environments
 * are filtered. Static mappers then fold these results, the site settings and the generated theme
 * CSS into a single PortalContentReadDto. The only state is the injected collaborators and
 * options, so each call stands alone.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using Qualetro.Modules.Documentation.Application.Queries.GetPortalContentRead;
using Qualetro.Modules.Documentation.Domain.Entities;
using Qualetro.Modules.Documentation.Domain.Enums;
using Qualetro.Modules.Documentation.Infrastructure.Data;
using Qualetro.Modules.Documentation.Infrastructure.Portal.Models;
using Qualetro.Modules.Documentation.Infrastructure.Portal.Theming;
using Qualetro.Modules.ApiDesign.Contracts;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.Projects.Contracts;
using Qualetro.Modules.Projects.Contracts.Dtos;

namespace Qualetro.Modules.Documentation.Infrastructure.Portal;

public class PortalContentProjector : IPortalContentProjector
{
    private readonly DocumentationDbContext _dbContext;
    private readonly INavigationBuilder _navigationBuilder;
    private readonly IThemeCssGenerator _themeCssGenerator;
    private readonly ISnippetResolver _snippetResolver;
    private readonly IPortalUrlService _portalUrlService;
    private readonly IApiDesignSpecMetadata _apiDesignSpecMetadata;
    private readonly IProjectsModule _projectsModule;
    /// <summary>
    /// Holds the unwrapped options value, not the IOptions wrapper.
    /// </summary>
    private readonly ApiBaseUrlOptions _apiBaseUrlOptions;

    public PortalContentProjector(
        DocumentationDbContext dbContext,
        INavigationBuilder navigationBuilder,
        IThemeCssGenerator themeCssGenerator,
        ISnippetResolver snippetResolver,
        IPortalUrlService portalUrlService,
        IApiDesignSpecMetadata apiDesignSpecMetadata,
        IProjectsModule projectsModule,
        IOptions<ApiBaseUrlOptions> apiBaseUrlOptions)
    {
        _dbContext = dbContext;
        _navigationBuilder = navigationBuilder;
        _themeCssGenerator = themeCssGenerator;
        _snippetResolver = snippetResolver;
        _portalUrlService = portalUrlService;
        _apiDesignSpecMetadata = apiDesignSpecMetadata;
        _projectsModule = projectsModule;
        // The options value is read once here, so this instance keeps the options object it got at
        // construction.
        _apiBaseUrlOptions = apiBaseUrlOptions.Value;
    }

    /// <summary>
    /// The documentation supplies site settings and ids, and the version supplies pages and spec
    /// snapshots. isDefaultVersion is passed through unchanged. Every remote call is awaited in
    /// sequence with the same cancellation token.
    /// </summary>
    public async Task<PortalContentReadDto> ProjectAsync(
        Domain.Entities.Documentation documentation,
        DocVersion version,
        bool isDefaultVersion,
        CancellationToken cancellationToken)
    {
        // The version's spec snapshots go to the navigation builder together with its id, and the
        // result serves every navigation-derived output below.
        var navigation = await _navigationBuilder.BuildNavigationAsync(version.Id, version.SpecSnapshots, cancellationToken);

        // The reading order is a flat list of title and slug pairs in whatever order
        // BuildFlatPageList returns, independent of the order of version.Pages.
        var readingOrder = _navigationBuilder.BuildFlatPageList(navigation)
            .Select(p => new PortalPageLinkDto(p.Title, p.Slug))
            .ToList();

        var portalUrl = await _portalUrlService.GetPortalUrlAsync(documentation.Id, cancellationToken);

        // The capacity matches the page count, and the output keeps the order of version.Pages,
        // not the navigation order.
        var pages = new List<PortalPageContentDto>(version.Pages.Count);
        foreach (var page in version.Pages)
        {
            // Snippets are resolved one page at a time, and the resolved text, not the raw
            // page.Content, is what reaches the DTO.
            var resolved = await _snippetResolver.ResolveSnippetsAsync(page.Content, version.Id, cancellationToken);
            // Breadcrumbs are looked up by page slug in the shared navigation model.
            var breadcrumbs = MapBreadcrumbs(page.Slug, navigation);
            pages.Add(MapPage(page, resolved, breadcrumbs));
        }

        // Load image dimensions for all documentation images (avoids N+1 per-request queries)
        var imageDimensions = await _dbContext.DocImages
            .AsNoTracking()
            .Where(i => i.DocumentationId == documentation.Id)
            .ToDictionaryAsync(i => i.FileName,
                i => new PortalImageDimensionsDto(i.Width, i.Height), cancellationToken);

        // Exactly one API reference is produced per snapshot, in snapshot order.
        var apiReferences = new List<PortalApiReferenceDto>(version.SpecSnapshots.Count);
        foreach (var snapshot in version.SpecSnapshots)
        {
            // Project deprecation annotations only when the
            // documentation author has elected to surface them in the portal.
            IReadOnlyList<PortalDeprecationDto> deprecations = Array.Empty<PortalDeprecationDto>();
            // When the flag is off, no metadata call is made, and the list stays an empty array
            // rather than null.
            if (documentation.ShowDeprecationInfo)
            {
                // This is one lookup per snapshot, keyed by the snapshot's source spec id and
                // source version id.
                var specDeps = await _apiDesignSpecMetadata.GetActiveDeprecationsForSpecAsync(
                    snapshot.SourceSpecId, snapshot.SourceVersionId, cancellationToken);
                // Each deprecation is copied field for field into the portal DTO.
                deprecations = specDeps.Select(d => new PortalDeprecationDto(
                    d.EntityType, d.Method, d.Path, d.Phase, d.SunsetAt,
                    d.MigrationGuide, d.SuccessorMethod, d.SuccessorPath,
                    d.SuccessorSpecName, d.SuccessorInSameSpec)).ToList();
            }
            apiReferences.Add(MapApiReference(snapshot, deprecations));
        }

        // Resolve public environments for the Try It widget.
        // Only environments with a concrete BaseUrl are exposed.
        IReadOnlyList<PortalEnvironmentDto> publicEnvironments = Array.Empty<PortalEnvironmentDto>();
        // Both the playground switch and at least one chosen environment id are required;
        // otherwise the project's environments are never fetched and the list stays empty.
        if (documentation.EnablePlayground && documentation.PlaygroundEnvironmentIds.Count > 0)
        {
            var projectEnvironments = await _projectsModule
                .GetEnvironmentsForProjectAsync(documentation.ProjectId, cancellationToken);
            // The output follows the order of PlaygroundEnvironmentIds, and FirstOrDefault takes
            // the first project environment with a matching PublicId. For example, ids [A, B, C],
            // where A has a URL, B is not found and C has a blank BaseUrl, yield only A. A
            // repeated id yields a repeated entry.
            publicEnvironments = documentation.PlaygroundEnvironmentIds
                .Select(id => projectEnvironments.FirstOrDefault(e => e.PublicId == id))
                .Where(e => e is not null && !string.IsNullOrWhiteSpace(e!.BaseUrl))
                .Select(e => new PortalEnvironmentDto(e!.Name, e.BaseUrl!))
                .ToList();
        }

        // The version status enum name is lowercased for the portal, and the theme CSS is
        // generated here on every projection.
        return new PortalContentReadDto(
            DocumentationPublicId: documentation.PublicId,
            VersionNumber: version.VersionNumber,
            VersionStatus: version.Status.ToString().ToLowerInvariant(),
            IsDefaultVersion: isDefaultVersion,
            Site: MapSite(documentation, portalUrl, _apiBaseUrlOptions.ApiBaseUrl, publicEnvironments),
            Navigation: MapNavigation(navigation),
            ReadingOrder: readingOrder,
            Pages: pages,
            ApiReferences: apiReferences,
            ThemeCss: BuildThemeCss(documentation),
            ImageDimensions: imageDimensions);
    }

    /// <summary>
    /// Public so the CSS can be produced without a full projection. The theme-related fields go to
    /// the generator, and any custom CSS is appended afterwards, so under normal CSS cascade rules
    /// it wins over generated rules of equal specificity.
    /// </summary>
    public string BuildThemeCss(Domain.Entities.Documentation d)
    {
        var css = _themeCssGenerator.GenerateCss(
            d.Theme, d.PrimaryColor, d.AccentColor, d.BackgroundColor,
            d.FontFamily, d.CodeFontFamily, d.EnableDarkMode,
            d.CustomFontUrl, d.CustomCodeFontUrl, d.HideQualetroBranding,
            d.ContentWidthMode,
            d.HeadingFontFamily, d.BodyFontWeight, d.HeadingFontWeight, d.BaseFontSize,
            d.HeadingScalePercent, d.ThemeOverrides,
            d.BackgroundDecoration, d.BackgroundImageUrl, d.BackgroundImageDarkUrl,
            d.CodeBlockTheme);

        // Null, empty or whitespace-only custom CSS is skipped. Otherwise it follows a blank line
        // and a marker comment.
        if (!string.IsNullOrWhiteSpace(d.CustomCss))
            css += "\n\n/* ── Custom CSS (E66-014) ────────────────────── */\n" + d.CustomCss;

        return css;
    }

    // ── Mappers ──────────────────────────────────────────────────

    private static PortalSiteDto MapSite(Domain.Entities.Documentation d, PortalUrlInfo portalUrl, string apiBaseUrl,
        IReadOnlyList<PortalEnvironmentDto> publicEnvironments) => new(
        BaseUrl: portalUrl.BaseUrl,
        ApiBaseUrl: apiBaseUrl,
        SiteTitle: d.SiteTitle,
        MetaDescription: d.MetaDescription,
        OgImageUrl: portalUrl.ToAbsolute(d.OgImageUrl ?? d.LogoUrl),
        Theme: d.Theme,
        PrimaryColor: d.PrimaryColor,
        AccentColor: d.AccentColor,
        BackgroundColor: d.BackgroundColor,
        FontFamily: d.FontFamily,
        CodeFontFamily: d.CodeFontFamily,
        CustomFontUrl: d.CustomFontUrl,
        CustomCodeFontUrl: d.CustomCodeFontUrl,
        CustomCss: d.CustomCss,
        ContentWidthMode: d.ContentWidthMode,
        EnableDarkMode: d.EnableDarkMode,
        EnableSearch: d.EnableSearch,
        EnablePlayground: d.EnablePlayground,
        EnableCodeExamples: d.EnableCodeExamples,
        EnableFeedback: d.EnableFeedback,
        EnableTableOfContents: d.EnableTableOfContents,
        EnableAiChat: d.EnableAiChat,
        EnableCopyPageMarkdown: d.EnableCopyPageMarkdown,
        EnableDownloadApiSpec: d.EnableDownloadApiSpec,
        HideQualetroBranding: d.HideQualetroBranding,
        LogoUrl: portalUrl.ToAbsolute(d.LogoUrl),
        LogoDarkUrl: portalUrl.ToAbsolute(d.LogoDarkUrl),
        FaviconUrl: portalUrl.ToAbsolute(d.FaviconUrl),
        FooterText: d.FooterText,
        HeadScripts: d.HeadScripts,
        BodyScripts: d.BodyScripts,
        AiChatProjectId: d.EnableAiChat ? d.PublicId.ToString() : null,
        HeadingFontFamily: d.HeadingFontFamily,
        BodyFontWeight: d.BodyFontWeight,
        HeadingFontWeight: d.HeadingFontWeight,
        DefaultThemeMode: d.DefaultThemeMode,
        ApiNavigationMode: d.ApiNavigationMode,
        ApiPrevNext: d.ApiPrevNext,
        FolderLandingMode: d.FolderLandingMode,
        CodeBlockTheme: d.CodeBlockTheme,
        LogoHref: d.LogoHref,
        EyebrowStyle: d.EyebrowStyle,
        ShowThemeToggle: d.ShowThemeToggle,
        LogoPosition: d.LogoPosition,
        SchemaDisplayMode: d.PortalShowFullSchemaNames ? "full" : d.SchemaDisplayNames == "full" ? "short" : d.SchemaDisplayNames,
        SchemaDisplayNamePrefix: d.SchemaDisplayNamePrefix,
        EnableOpenInChatGpt: d.EnableOpenInChatGpt,
        EnableOpenInClaude: d.EnableOpenInClaude,
        PublicEnvironments: publicEnvironments
    );

    /// <summary>
    /// The content is the snippet-resolved text passed in, and the page type is the lowercased enum
    /// name. ModifiedAt falls back to CreatedAt for a page never modified.
    /// </summary>
    private static PortalPageContentDto MapPage(
        DocPage p,
        string resolvedContent,
        IReadOnlyList<PortalPageLinkDto> breadcrumbs) => new(
        Id: p.PublicId,
        Slug: p.Slug,
        Title: p.Title,
        PageType: p.PageType.ToString().ToLowerInvariant(),
        Icon: p.Icon,
        Content: resolvedContent,
        StructuredContent: p.StructuredContent,
        Breadcrumbs: breadcrumbs,
        ModifiedAt: p.ModifiedAt ?? p.CreatedAt,
        LegacySlug: p.LegacySlug
    );

    /// <summary>
    /// This uses the static NavigationBuilder helper directly, not the injected builder, and
    /// converts each crumb to a title and slug link.
    /// </summary>
    private static IReadOnlyList<PortalPageLinkDto> MapBreadcrumbs(
        string slug,
        NavigationModel navigation)
    {
        return NavigationBuilder.BuildBreadcrumbs(slug, navigation)
            .Select(b => new PortalPageLinkDto(b.Title, b.Slug))
            .ToList();
    }

    /// <summary>
    /// The slug is "api/" plus the generated slug of the spec name. LegacySlugs carries the legacy
    /// form only when it differs, so if both generators return the same text, LegacySlugs is null.
    /// Each sort-order and folder-description column is parsed from its JSON text.
    /// </summary>
    private static PortalApiReferenceDto MapApiReference(ApiSpecSnapshot s,
        IReadOnlyList<PortalDeprecationDto> deprecations)
    {
        var slug = "api/" + NavigationBuilder.GenerateSlug(s.SpecName);
        var legacySlug = "api/" + NavigationBuilder.GenerateLegacySlug(s.SpecName);
        return new PortalApiReferenceDto(
            Id: s.PublicId,
            SpecName: s.SpecName,
            Slug: slug,
            EndpointCount: s.EndpointCount,
            PlaygroundEnabled: s.PlaygroundEnabled,
            OpenApiJson: s.OpenApiSnapshot,
            Deprecations: deprecations,
            EndpointSortOrders: ParseSortOrders(s.EndpointSortOrders),
            TagSortOrders: ParseSortOrders(s.TagSortOrders),
            FolderDescriptions: ParseFolderDescriptions(s.FolderDescriptions),
            LegacySlugs: legacySlug != slug ? [legacySlug] : null);
    }

    /// <summary>
    /// Returns null for a null or whitespace input, for malformed JSON, for the JSON literal null
    /// and for an empty object. Callers therefore never get an empty dictionary.
    /// </summary>
    private static IReadOnlyDictionary<string, string>? ParseFolderDescriptions(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            var d = JsonSerializer.Deserialize<Dictionary<string, string>>(json);
            // For example, "{}" gives an empty dictionary and returns null, while {"a":"b"}
            // returns a one-entry dictionary.
            return d is { Count: > 0 } ? d : null;
        }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Applies the same rules to a JSON string array. For example, "[]" and malformed text both
    /// return null, while ["x","y"] returns a list of two.
    /// </summary>
    private static IReadOnlyList<string>? ParseSortOrders(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            var list = JsonSerializer.Deserialize<List<string>>(json);
            return list is { Count: > 0 } ? list : null;
        }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Internal and static, so code in the same assembly can map a navigation model without a
    /// projector instance. Sections and top-level items are mapped separately.
    /// </summary>
    internal static PortalNavigationDto MapNavigation(NavigationModel nav) => new(
        Sections: nav.Sections.Select(MapSection).ToList(),
        Items: nav.Items.Select(MapNavItem).ToList()
    );

    /// <summary>
    /// A section's items go through the same recursive item mapper as the top-level items.
    /// </summary>
    private static PortalNavSectionDto MapSection(SectionModel s) => new(
        Title: s.Title,
        Slug: s.Slug,
        Icon: s.Icon,
        Type: s.Type,
        LandingSlug: s.LandingSlug,
        IsDefault: s.IsDefault,
        Items: s.Items.Select(MapNavItem).ToList()
    );

    /// <summary>
    /// Recurses through Children, so the output mirrors the model's full depth. An empty
    /// LegacySlugs list becomes null. This relies on LegacySlugs and Children being non-null, since
    /// Count and Select are called on them directly.
    /// </summary>
    private static PortalNavItemDto MapNavItem(NavigationItemModel i) => new(
        Title: i.Title,
        Slug: i.Slug,
        Type: i.Type,
        Icon: i.Icon,
        PageType: i.PageType,
        HttpMethod: i.HttpMethod,
        EndpointCount: i.EndpointCount,
        LandingSlug: i.LandingSlug,
        Children: i.Children.Select(MapNavItem).ToList(),
        Anchor: i.Anchor,
        FolderPath: i.FolderPath,
        LegacySlugs: i.LegacySlugs.Count > 0 ? i.LegacySlugs : null
    );
}
