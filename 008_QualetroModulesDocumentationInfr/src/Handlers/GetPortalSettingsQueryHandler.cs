/*
 * Reads a documentation's portal configuration for display or editing. The project public id is
 * resolved first and then used to scope the documentation lookup. The public portal URL and the
 * newest portal build summary are then fetched by the documentation's internal id. All three
 * results are flattened into one settings DTO. No entities are tracked or modified.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Documentation.Application.Queries.GetPortalSettings;
using Qualetro.Modules.Documentation.Infrastructure.Data;
using Qualetro.Modules.Documentation.Infrastructure.Portal;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Documentation.Infrastructure.Handlers;

public class GetPortalSettingsQueryHandler : IQueryHandler<GetPortalSettingsQuery, PortalSettingsDto>
{
    private readonly DocumentationDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;
    private readonly IPortalUrlService _portalUrlService;

    public GetPortalSettingsQueryHandler(
        DocumentationDbContext dbContext,
        ProjectsDbContext projectsDbContext,
        IPortalUrlService portalUrlService)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
        _portalUrlService = portalUrlService;
    }

    public async Task<PortalSettingsDto> Handle(GetPortalSettingsQuery request, CancellationToken cancellationToken)
    {
        // The resolved internal project id is used in the filter below, so a documentation public
        // id belonging to another project yields no match.
        var projectId = await _projectsDbContext.RequireProjectIdAsync(request.ProjectPublicId, cancellationToken);

        // The read is no-tracking because nothing is saved. Soft-deleted rows are excluded, so a
        // deleted documentation is reported the same as an unknown one. A missing row raises
        // NotFoundException carrying the "DOCUMENTATION_NOT_FOUND" code.
        var documentation = await _dbContext.Documentations
            .AsNoTracking()
            .FirstOrDefaultAsync(d => d.PublicId == request.DocumentationPublicId && d.ProjectId == projectId && !d.IsDeleted, cancellationToken)
            ?? throw new NotFoundException("Documentation not found.", "DOCUMENTATION_NOT_FOUND");

        // The URL service is keyed by the internal documentation id, not the public id from the
        // request.
        var portalInfo = await _portalUrlService.GetPortalUrlAsync(documentation.Id, cancellationToken);

        // Picks the single most recent build by CreatedAt and projects it directly into the DTO in
        // the query. The status enum name is lowercased. When the documentation has no builds, the
        // result is null and is passed through as such.
        var lastBuild = await _dbContext.PortalBuilds.AsNoTracking()
            .Where(b => b.DocumentationId == documentation.Id)
            .OrderByDescending(b => b.CreatedAt)
            .Select(b => new PortalLastBuildDto(
                b.PublicId,
                b.Status.ToString().ToLowerInvariant(),
                b.PageCount,
                b.FileSizeBytes,
                b.DurationMs,
                b.CreatedAt))
            .FirstOrDefaultAsync(cancellationToken);

        // Positional mapping: the order must match the PortalSettingsDto constructor, since
        // adjacent fields of the same type would silently swap. The public URL and the last build
        // come from the two lookups above rather than from the entity.
        return new PortalSettingsDto(
            documentation.PortalEnabled,
            documentation.Theme,
            documentation.BackgroundColor,
            documentation.FontFamily,
            documentation.CodeFontFamily,
            documentation.EnableDarkMode,
            documentation.SiteTitle,
            documentation.MetaDescription,
            documentation.OgImageUrl,
            documentation.HeadScripts,
            documentation.BodyScripts,
            documentation.EnableSearch,
            documentation.EnablePlayground,
            documentation.EnableCodeExamples,
            documentation.EnableAiChat,
            documentation.EnableFeedback,
            documentation.EnableTableOfContents,
            documentation.HideQualetroBranding,
            documentation.ShowVersionSwitcher,
            documentation.VersionHistoryLimit,
            documentation.ShowDeprecationInfo,
            documentation.CustomCss,
            documentation.EnableCopyPageMarkdown,
            documentation.EnableDownloadApiSpec,
            documentation.EnableOpenInChatGpt,
            documentation.EnableOpenInClaude,
            documentation.PortalShowFullSchemaNames,
            documentation.PlaygroundEnvironmentIds,
            documentation.PortalSubdomain,
            portalInfo.PublicUrl,
            lastBuild);
    }
}
