/*
 * Builds the resource list for one documentation site: it finds an enabled, non-deleted site by
 * public id, then that site's newest published, public version with its non-deleted pages. Each
 * page becomes a resource whose link is the portal base URL plus the page slug. Either lookup
 * failing yields null instead of an empty list.
 */
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Documentation.Application.Queries.GetMcpResources;
using Qualetro.Modules.Documentation.Infrastructure.Data;
using Qualetro.Modules.Documentation.Infrastructure.Portal;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Documentation.Infrastructure.Handlers;

/// <summary>
/// Handles GetMcpResourcesQuery by returning pages with absolute portal URLs.
/// Uses PortalUrlService to resolve the portal's base URL.
/// </summary>
public class GetMcpResourcesQueryHandler(
    DocumentationDbContext dbContext,
    IPortalUrlService portalUrlService)
    : IQueryHandler<GetMcpResourcesQuery, McpResourcesResult>
{
    public async Task<McpResourcesResult?> Handle(GetMcpResourcesQuery request, CancellationToken cancellationToken)
    {
        // Global query filters are bypassed, so the deletion and portal checks in the Where clause
        // are the only filters applied.
        var documentation = await dbContext.Documentations
            .IgnoreQueryFilters()
            .AsNoTracking()
            .Where(d => d.PublicId == request.DocumentationPublicId && d.PortalEnabled && !d.IsDeleted)
            .Select(d => new { d.Id, d.SiteTitle })
            .FirstOrDefaultAsync(cancellationToken);

        if (documentation is null) return null;

        // The filtered Include loads only non-deleted pages. Ordering by CreatedAt descending
        // picks the most recently created qualifying version.
        var latestVersion = await dbContext.DocVersions
            .IgnoreQueryFilters()
            .AsNoTracking()
            .Include(v => v.Pages.Where(p => !p.IsDeleted))
            .Where(v => v.DocumentationId == documentation.Id && v.Status == Domain.Enums.DocVersionStatus.Published && v.Visibility == Qualetro.Shared.Enums.DocVisibility.Public && !v.IsDeleted)
            .OrderByDescending(v => v.CreatedAt)
            .FirstOrDefaultAsync(cancellationToken);

        if (latestVersion is null) return null;

        // Use the public URL, falling back to the default portal URL, for resource URLs
        var portalInfo = await portalUrlService
            .GetPortalUrlAsync(documentation.Id, cancellationToken);

        var baseUrl = (portalInfo.PublicUrl ?? portalInfo.FallbackUrl).TrimEnd('/');

        var resources = latestVersion.Pages
            .OrderBy(p => p.Title)
            .Select(page => new McpResourceDto(
                Uri: $"{baseUrl}/{page.Slug}",
                Name: page.Title,
                Description: GenerateDescription(page.Content),
                MimeType: "text/markdown"))
            .ToList();

        return new McpResourcesResult(resources);
    }

    private static string? GenerateDescription(string? content)
    {
        if (string.IsNullOrWhiteSpace(content)) return null;
        // Tags become spaces rather than being removed, so "a<br>b" gives "a b" and not "ab".
        var stripped = Regex.Replace(content, @"<[^>]+>", " ");
        stripped = Regex.Replace(stripped, @"\s+", " ").Trim();
        // Output is capped at 160 characters: a 200-character text keeps 157 characters plus
        // "...".
        return stripped.Length <= 160 ? stripped : stripped[..157] + "...";
    }
}
