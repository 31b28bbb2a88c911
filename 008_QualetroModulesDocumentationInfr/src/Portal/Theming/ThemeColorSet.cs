namespace Qualetro.Modules.Documentation.Infrastructure.Portal.Theming;

/// <summary>
/// A complete set of CSS color values for a theme.
/// Maps to CSS custom properties consumed by the UI layer.
/// </summary>
public partial record ThemeColorSet(
    string Primary,
    string PrimaryForeground,
    string Accent,
    string AccentForeground,
    string Background,
    string Surface,
    string SurfaceHover,
    string Text,
    string TextMuted,
    string Border,
    string CodeBackground,
    string CodeText,
    string HeaderBackground,
    string HeaderText,
    string SidebarBackground,
    string SidebarText,
    string SidebarActiveBackground,
    string LinkColor,
    string LinkHoverColor,
    string MethodGet,
    string MethodPost,
    string MethodPut,
    string MethodDelete,
    string MethodPatch);
