/*
 * Carries a full set of theme, typography and layout settings for one documentation in a project
 * and requests a DraftThemeCssDto in return, gated by the same permission and project-access
 * attributes as the domain health query.
 */
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Documentation.Application.Queries.GetDraftThemeCss;

/// <summary>
/// The first eleven parameters after the ids are required, while every later one is optional;
/// nullable ones default to null and the others to fixed values such as "system".
/// </summary>
[RequirePermission("docs:manage-portal")]
[RequireProjectAccess]
public record GetDraftThemeCssQuery(
    Guid ProjectPublicId,
    Guid DocumentationPublicId,
    string Theme,
    string PrimaryColor,
    string AccentColor,
    string BackgroundColor,
    string FontFamily,
    string CodeFontFamily,
    bool EnableDarkMode,
    string ApiReferenceLayout,
    string ContentWidthMode,
    string? HeadingFontFamily = null,
    int? BodyFontWeight = null,
    int? HeadingFontWeight = null,
    int? BaseFontSize = null,
    int? HeadingScalePercent = null,
    string DefaultThemeMode = "system",
    string ApiNavigationMode = "perEndpoint",
    bool ApiPrevNext = false,
    string FolderLandingMode = "endpointOverview",
    string? ThemeOverridesJson = null,
    string BackgroundDecoration = "none",
    string CodeBlockTheme = "github-dark",
    string? LogoHref = null,
    string EyebrowStyle = "section",
    bool ShowThemeToggle = true)
    : IQuery<DraftThemeCssDto>, IProjectScoped;

/// <summary>
/// Holds only the CSS text as the query's result.
/// </summary>
public record DraftThemeCssDto(string Css);
