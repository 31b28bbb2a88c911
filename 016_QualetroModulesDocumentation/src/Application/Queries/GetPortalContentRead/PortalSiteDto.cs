/*
 * Holds a portal's site settings as an immutable positional record: text, theme colours and fonts,
 * feature switches, logo and script settings, and an optional list of public environments, with no
 * logic of its own.
 */
using System.Collections.Generic;

namespace Qualetro.Modules.Documentation.Application.Queries.GetPortalContentRead;

/// <summary>
/// Callers that omit the last four arguments get LogoPosition "left", SchemaDisplayMode "full" and
/// null for the prefix and the environment list. Record equality compares PublicEnvironments by
/// reference, so two instances holding equal but separate lists are not equal.
/// </summary>
public record PortalSiteDto(
    string? BaseUrl,
    string? ApiBaseUrl,
    string? SiteTitle,
    string? MetaDescription,
    string? OgImageUrl,
    string? Theme,
    string? PrimaryColor,
    string? AccentColor,
    string? BackgroundColor,
    string? FontFamily,
    string? CodeFontFamily,
    string? CustomFontUrl,
    string? CustomCodeFontUrl,
    string? CustomCss,
    string? ContentWidthMode,
    bool EnableDarkMode,
    bool EnableSearch,
    bool EnablePlayground,
    bool EnableCodeExamples,
    bool EnableFeedback,
    bool EnableTableOfContents,
    bool EnableAiChat,
    bool HideQualetroBranding,
    string? LogoUrl,
    string? LogoDarkUrl,
    string? FaviconUrl,
    string? FooterText,
    string? HeadScripts,
    string? BodyScripts,
    string? AiChatProjectId,
    bool EnableCopyPageMarkdown,
    bool EnableDownloadApiSpec,
    bool EnableOpenInChatGpt,
    bool EnableOpenInClaude,
    string? HeadingFontFamily,
    int? BodyFontWeight,
    int? HeadingFontWeight,
    string? DefaultThemeMode,
    string? ApiNavigationMode,
    bool ApiPrevNext,
    string? FolderLandingMode,
    string? CodeBlockTheme,
    string? LogoHref,
    string? EyebrowStyle,
    bool ShowThemeToggle,
    string LogoPosition = "left",
    string SchemaDisplayMode = "full",
    string? SchemaDisplayNamePrefix = null,
    IReadOnlyList<PortalEnvironmentDto>? PublicEnvironments = null
);
