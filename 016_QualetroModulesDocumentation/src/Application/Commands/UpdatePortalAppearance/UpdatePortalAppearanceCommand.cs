using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Documentation.Application.Commands.UpdatePortalAppearance;

/// <summary>
/// Command to update portal appearance/theme configuration.
/// </summary>
[RequirePermission("docs:manage-portal")]
[RequireProjectAccess(TeamProjectRole.Admin)]
public record UpdatePortalAppearanceCommand(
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
    long ModifiedByUserId,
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
    bool ShowThemeToggle = true,
    string LogoPosition = "left") : ICommand, IProjectScoped;
