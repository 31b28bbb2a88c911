/*
 * Defines a query that asks for a documentation portal's appearance settings, keyed by project and
 * documentation public ids, and the flat record those settings are returned in. The query carries
 * organization-membership and viewer-level project-access attributes and implements
 * IProjectScoped.
 */
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Documentation.Application.Queries.GetPortalAppearance;

/// <summary>
/// The typography numbers are nullable ints, so an unset weight or size stays null instead of being
/// read as zero.
/// </summary>
public record PortalAppearanceDto(
    string Theme,
    string PrimaryColor,
    string AccentColor,
    string BackgroundColor,
    string FontFamily,
    string CodeFontFamily,
    bool EnableDarkMode,
    string CustomFontUrl,
    string CustomCodeFontUrl,
    string ApiReferenceLayout,
    string ContentWidthMode,
    string LogoUrl,
    string LogoDarkUrl,
    string FaviconUrl,
    string OgImageUrl,
    // Typography
    string HeadingFontFamily,
    int? BodyFontWeight,
    int? HeadingFontWeight,
    int? BaseFontSize,
    int? HeadingScalePercent,
    // UI chrome
    string DefaultThemeMode,
    string ApiNavigationMode,
    bool ApiPrevNext,
    string FolderLandingMode,
    string ThemeOverridesJson,
    // Background layers
    string BackgroundDecoration,
    string BackgroundImageUrl,
    string BackgroundImageDarkUrl,
    // Code block theme
    string CodeBlockTheme,
    // Header customizations
    string LogoHref,
    string EyebrowStyle,
    bool ShowThemeToggle,
    string LogoPosition);

[RequireOrgMembership]
[RequireProjectAccess(TeamProjectRole.Viewer)]
public record GetPortalAppearanceQuery : IQuery<PortalAppearanceDto>, IProjectScoped
{
    /// <summary>
    /// These init-only ids can be set by the constructor or an object initializer but not changed
    /// afterwards.
    /// </summary>
    public Guid ProjectPublicId { get; init; }
    public Guid DocumentationPublicId { get; init; }

    public GetPortalAppearanceQuery(Guid ProjectPublicId, Guid DocumentationPublicId)
    {
        this.ProjectPublicId = ProjectPublicId;
        this.DocumentationPublicId = DocumentationPublicId;
    }

    /// <summary>
    /// This gives the same positional deconstruction a positional record would. For example, var
    /// (p, d) = query yields the project id and then the documentation id.
    /// </summary>
    public void Deconstruct(out Guid ProjectPublicId, out Guid DocumentationPublicId)
    {
        ProjectPublicId = this.ProjectPublicId;
        DocumentationPublicId = this.DocumentationPublicId;
    }
}
