/*
 * Saves the appearance settings of a documentation portal found within its project. Primary and
 * accent colors are part of the branding set, so when either differs from the stored value, the
 * branding is rewritten with the new colors; logo, favicon and footer are passed back unchanged.
 * The appearance values and the theme overrides JSON are then taken from the request, the modifier
 * is stamped, and everything is written in one save.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Documentation.Application.Commands.UpdatePortalAppearance;
using Qualetro.Modules.Documentation.Domain.Entities;
using Qualetro.Modules.Documentation.Infrastructure.Data;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Documentation.Infrastructure.Handlers;

public class UpdatePortalAppearanceCommandHandler : ICommandHandler<UpdatePortalAppearanceCommand>
{
    private readonly DocumentationDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;

    public UpdatePortalAppearanceCommandHandler(
        DocumentationDbContext dbContext,
        ProjectsDbContext projectsDbContext)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
    }

    public async Task Handle(UpdatePortalAppearanceCommand request, CancellationToken cancellationToken)
    {
        // The resolved project id scopes the documentation lookup, so a documentation from another
        // project is reported as not found.
        var projectId = await _projectsDbContext.RequireProjectIdAsync(
            request.ProjectPublicId, cancellationToken);

        var documentation = await _dbContext.Documentations
            .Where(d => d.PublicId == request.DocumentationPublicId
                && d.ProjectId == projectId && !d.IsDeleted)
            .FirstOrDefaultAsync(cancellationToken);

        if (documentation is null)
            throw new NotFoundException("Documentation not found.", "DOCUMENTATION_NOT_FOUND");

        // Also keep branding brand colors in sync
        if (request.PrimaryColor != documentation.PrimaryColor ||
            request.AccentColor != documentation.AccentColor)
        {
            // Example: stored primary "#111111", request primary "#222222", accent unchanged.
            // Branding is rewritten with the new primary, and the other three branding values are
            // passed back as stored. When both colors match, this call is skipped.
            documentation.UpdateBranding(
                documentation.LogoUrl,
                request.PrimaryColor,
                request.AccentColor,
                documentation.FaviconUrl,
                documentation.FooterText);
        }

        // Unlike the branding call above, no stored appearance value is passed back in; every
        // argument comes from the request.
        documentation.UpdateAppearance(
            request.Theme, request.BackgroundColor, request.FontFamily,
            request.CodeFontFamily, request.EnableDarkMode, request.ApiReferenceLayout,
            request.ContentWidthMode,
            request.HeadingFontFamily, request.BodyFontWeight, request.HeadingFontWeight,
            request.BaseFontSize, request.HeadingScalePercent, request.DefaultThemeMode,
            request.ApiNavigationMode, request.ApiPrevNext, request.FolderLandingMode,
            request.BackgroundDecoration, request.CodeBlockTheme, request.LogoHref,
            request.EyebrowStyle, request.ShowThemeToggle, request.LogoPosition);

        documentation.UpdateThemeOverrides(request.ThemeOverridesJson);
        documentation.SetModified(request.ModifiedByUserId);
        // A single SaveChangesAsync covers branding, appearance, theme overrides and the modifier
        // stamp, so they are written together.
        await _dbContext.SaveChangesAsync(cancellationToken);
    }
}
