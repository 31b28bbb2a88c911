namespace Qualetro.Modules.Documentation.Infrastructure.Portal.Theming;

public partial record ThemeColorSet
{
    /// <summary>
    /// Builds the colour set from the older palette tokens that <see cref="BuiltinThemes"/> is
    /// written in (primary shades, three text and background tiers, status colours). Foregrounds
    /// on the primary and accent colours are picked for contrast; GET/POST/DELETE badges take the
    /// success/warning/error colours, PUT the link colour and PATCH the light primary.
    /// PrimarySoft, TextTertiary, BorderHover and SidebarHoverBg have no slot in the set.
    /// </summary>
    public ThemeColorSet(
        string Primary, string PrimaryHover, string PrimaryLight, string PrimarySoft,
        string Text, string TextSecondary, string TextTertiary,
        string Bg, string BgSecondary, string BgTertiary,
        string Border, string BorderHover,
        string Code, string CodeBg, string Link,
        string Success, string Warning, string Error,
        string HeaderBg, string HeaderText,
        string SidebarBg, string SidebarActiveBg, string SidebarHoverBg)
        : this(
            Primary: Primary,
            PrimaryForeground: ColorUtils.GetContrastForeground(Primary),
            Accent: PrimaryLight,
            AccentForeground: ColorUtils.GetContrastForeground(PrimaryLight),
            Background: Bg,
            Surface: BgSecondary,
            SurfaceHover: BgTertiary,
            Text: Text,
            TextMuted: TextSecondary,
            Border: Border,
            CodeBackground: CodeBg,
            CodeText: Code,
            HeaderBackground: HeaderBg,
            HeaderText: HeaderText,
            SidebarBackground: SidebarBg,
            SidebarText: TextSecondary,
            SidebarActiveBackground: SidebarActiveBg,
            LinkColor: Link,
            LinkHoverColor: PrimaryHover,
            MethodGet: Success,
            MethodPost: Warning,
            MethodPut: Link,
            MethodDelete: Error,
            MethodPatch: PrimaryLight)
    {
    }
}
