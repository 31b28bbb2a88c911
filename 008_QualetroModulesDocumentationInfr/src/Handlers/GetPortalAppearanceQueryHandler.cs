using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Documentation.Application.Queries.GetPortalAppearance;
using Qualetro.Modules.Documentation.Infrastructure.Data;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Documentation.Infrastructure.Handlers;

/// <summary>
/// Reads the portal's appearance (theme, colours, fonts, branding images and UI chrome) of one
/// documentation, as UpdatePortalAppearanceCommand writes it.
/// </summary>
public class GetPortalAppearanceQueryHandler : IQueryHandler<GetPortalAppearanceQuery, PortalAppearanceDto>
{
    private readonly DocumentationDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;

    public GetPortalAppearanceQueryHandler(
        DocumentationDbContext dbContext,
        ProjectsDbContext projectsDbContext)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
    }

    public async Task<PortalAppearanceDto> Handle(GetPortalAppearanceQuery request, CancellationToken cancellationToken)
    {
        var projectId = await _projectsDbContext.RequireProjectIdAsync(request.ProjectPublicId, cancellationToken);

        var documentation = await _dbContext.Documentations
            .AsNoTracking()
            .FirstOrDefaultAsync(d => d.PublicId == request.DocumentationPublicId && d.ProjectId == projectId && !d.IsDeleted, cancellationToken)
            ?? throw new NotFoundException("Documentation not found.", "DOCUMENTATION_NOT_FOUND");

        // Unset values stay null, so a caller that merges a patch over this DTO and sends it back
        // keeps them unset.
        return new PortalAppearanceDto(
            documentation.Theme,
            documentation.PrimaryColor!,
            documentation.AccentColor!,
            documentation.BackgroundColor!,
            documentation.FontFamily!,
            documentation.CodeFontFamily!,
            documentation.EnableDarkMode,
            documentation.CustomFontUrl!,
            documentation.CustomCodeFontUrl!,
            documentation.ApiReferenceLayout,
            documentation.ContentWidthMode,
            documentation.LogoUrl!,
            documentation.LogoDarkUrl!,
            documentation.FaviconUrl!,
            documentation.OgImageUrl!,
            documentation.HeadingFontFamily!,
            documentation.BodyFontWeight,
            documentation.HeadingFontWeight,
            documentation.BaseFontSize,
            documentation.HeadingScalePercent,
            documentation.DefaultThemeMode,
            documentation.ApiNavigationMode,
            documentation.ApiPrevNext,
            documentation.FolderLandingMode,
            documentation.ThemeOverrides!,
            documentation.BackgroundDecoration,
            documentation.BackgroundImageUrl!,
            documentation.BackgroundImageDarkUrl!,
            documentation.CodeBlockTheme,
            documentation.LogoHref!,
            documentation.EyebrowStyle,
            documentation.ShowThemeToggle,
            documentation.LogoPosition);
    }
}
