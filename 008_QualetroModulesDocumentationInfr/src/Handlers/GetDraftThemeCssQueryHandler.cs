/*
 * Renders preview CSS for branding and appearance settings that have not been saved. It loads the
 * stored documentation without change tracking and overwrites its colours, appearance fields and
 * theme overrides in memory with the request's values. It then hands the entity to the portal
 * projector's BuildThemeCss. This handler never calls SaveChanges, so the edits only shape the
 * returned CSS. An unknown project or documentation yields null rather than an exception.
 */
using Microsoft.EntityFrameworkCore;
using MediatR;
using Qualetro.Modules.Documentation.Application.Queries.GetDraftThemeCss;
using Qualetro.Modules.Documentation.Infrastructure.Data;
using Qualetro.Modules.Documentation.Infrastructure.Portal;
using Qualetro.Shared.CQRS;
using Qualetro.Modules.Projects.Infrastructure.Data;

namespace Qualetro.Modules.Documentation.Infrastructure.Handlers;

/// <summary>
/// Builds draft branding CSS from the documentation, not the deployed artifact.
/// Uses a non-tracking read and ignores parent design systems.
/// </summary>
public class GetDraftThemeCssQueryHandler : IQueryHandler<GetDraftThemeCssQuery, DraftThemeCssDto>
{
    private readonly DocumentationDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;
    private readonly IPortalContentProjector _projector;

    public GetDraftThemeCssQueryHandler(DocumentationDbContext dbContext, ProjectsDbContext projectsDbContext, IPortalContentProjector projector)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
        _projector = projector;
    }

    public async Task<DraftThemeCssDto?> Handle(GetDraftThemeCssQuery request, CancellationToken cancellationToken)
    {
        // An unresolved project public id ends the query with null instead of throwing.
        var projectId = await _projectsDbContext.TryResolveProjectIdAsync(request.ProjectPublicId, cancellationToken);
        if (!projectId.HasValue)
        {
            return null;
        }

        // AsNoTracking matters here because the Update calls below change this instance. A tracked
        // entity would be written by any later SaveChanges on the same context.
        var documentation = await _dbContext.Documentations
            .AsNoTracking()
            .Where(d => d.PublicId == request.DocumentationPublicId
                && d.ProjectId == projectId.Value
                && !d.IsDeleted)
            .FirstOrDefaultAsync(cancellationToken);

        if (documentation == null)
        {
            return null;
        }

        // Only the two colours come from the request. Logo, favicon and footer are passed back as
        // stored so they stay as they are.
        documentation.UpdateBranding(
            documentation.LogoUrl,
            request.PrimaryColor,
            request.AccentColor,
            documentation.FaviconUrl,
            documentation.FooterText);

        // Every argument except the last comes from the request; the final one is the fixed string
        // "left".
        documentation.UpdateAppearance(
            request.Theme,
            request.BackgroundColor,
            request.FontFamily,
            request.CodeFontFamily,
            request.EnableDarkMode,
            request.ApiReferenceLayout,
            request.ContentWidthMode,
            request.HeadingFontFamily,
            request.BodyFontWeight,
            request.HeadingFontWeight,
            request.BaseFontSize,
            request.HeadingScalePercent,
            request.DefaultThemeMode,
            request.ApiNavigationMode,
            request.ApiPrevNext,
            request.FolderLandingMode,
            request.BackgroundDecoration,
            request.CodeBlockTheme,
            request.LogoHref,
            request.EyebrowStyle,
            request.ShowThemeToggle,
            "left");

        // Replaces the stored overrides JSON with the request's draft, so the preview includes it.
        documentation.UpdateThemeOverrides(request.ThemeOverridesJson);

        // The projector reads this modified in-memory entity, so the CSS reflects the request's
        // values rather than the persisted ones.
        var css = _projector.BuildThemeCss(documentation);
        return new DraftThemeCssDto(css);
    }
}
