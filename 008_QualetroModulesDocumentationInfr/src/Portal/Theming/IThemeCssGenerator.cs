/*
 * Contract that builds CSS text from a theme name plus optional overrides. Every argument except
 * themeName has a default, so a caller passes only the settings it customizes.
 */
namespace Qualetro.Modules.Documentation.Infrastructure.Portal.Theming;

public interface IThemeCssGenerator
{
    /// <summary>
    /// An omitted argument takes the default shown here. For example, leaving out enableDarkMode
    /// yields true even if the source setting was false, so callers forwarding stored settings
    /// should pass each value explicitly.
    /// </summary>
    string GenerateCss(
        string themeName,
        string? primaryColor = null,
        string? accentColor = null,
        string? backgroundColor = null,
        string? fontFamily = null,
        string? codeFontFamily = null,
        bool enableDarkMode = true,
        string? customFontUrl = null,
        string? customCodeFontUrl = null,
        bool hideBranding = false,
        string contentWidthMode = "centered",
        string? headingFontFamily = null,
        int? bodyFontWeight = null,
        int? headingFontWeight = null,
        int? baseFontSize = null,
        int? headingScalePercent = null,
        string? themeOverridesJson = null,
        string backgroundDecoration = "none",
        string? backgroundImageUrl = null,
        string? backgroundImageDarkUrl = null,
        string codeBlockTheme = "github-dark");
}
