
/*
 * Positional record for one portal theme: a name, light and dark color sets, and typography,
 * layout and shadow strings that both modes share.
 */
namespace Qualetro.Modules.Documentation.Infrastructure.Portal.Theming;

public record ThemeDefinition(
    string Name,
    ThemeColorSet Light,
    ThemeColorSet Dark,
    string FontFamily,
    string CodeFontFamily,
    string FontSizeBase,
    string LineHeight,
    string ContentMaxWidth,
    string SidebarWidth,
    string BorderRadius,
    string ShadowSm,
    string ShadowMd)
{
    public string HeaderStyle { get; init; } = "glass";
    public string SidebarStyle { get; init; } = "clean";
    public string CodeBlockStyle { get; init; } = "bordered";
    /// <summary>
    /// It has no initializer, so it stays null unless set.
    /// </summary>
    public string GoogleFontName { get; init; }
    public string GoogleCodeFontName { get; init; }
}
