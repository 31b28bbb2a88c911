/*
 * Theme, branding, navigation and API reference properties of the RenderedPortal record. They
 * mostly mirror the parameters of IThemeCssGenerator.GenerateCss and share its defaults for
 * ContentWidthMode, BackgroundDecoration and CodeBlockTheme.
 */
using System.Collections.Generic;

namespace Qualetro.Modules.Documentation.Infrastructure.Portal.Models;

public partial record RenderedPortal
{
    public List<ApiReferenceData> ApiReferences { get; set; } = new();
    /// <summary>
    /// Navigation, SiteTitle and ThemeName are non-nullable, but null! leaves them null until they
    /// are set, so whoever builds the record must assign them before they are read.
    /// </summary>
    public NavigationModel Navigation { get; set; } = null!;
    public string SiteTitle { get; set; } = null!;
    public string ThemeName { get; set; } = null!;
    public string? PrimaryColor { get; set; }
    public string? AccentColor { get; set; }
    public string? BackgroundColor { get; set; }
    public string? FontFamily { get; set; }
    public string? CodeFontFamily { get; set; }
    /// <summary>
    /// This defaults to false, while GenerateCss defaults enableDarkMode to true. A portal built
    /// without setting it therefore passes false and turns dark mode off.
    /// </summary>
    public bool EnableDarkMode { get; set; }
    public string? CustomFontUrl { get; set; }
    public long? CustomFontFileSize { get; set; }
    public string? CustomCodeFontUrl { get; set; }
    public string? LogoUrl { get; set; }
    public string? FaviconUrl { get; set; }
    public bool HideBranding { get; set; }
    public string ContentWidthMode { get; set; } = "centered";
    public string? HeadingFontFamily { get; set; }
    public int? BodyFontWeight { get; set; }
    public int? HeadingFontWeight { get; set; }
    public int? BaseFontSize { get; set; }
    public int? HeadingScalePercent { get; set; }
    public string? ThemeOverridesJson { get; set; }
    public string BackgroundDecoration { get; set; } = "none";
    public string? BackgroundImageUrl { get; set; }
    public string? BackgroundImageDarkUrl { get; set; }
    public string CodeBlockTheme { get; set; } = "github-dark";
}
