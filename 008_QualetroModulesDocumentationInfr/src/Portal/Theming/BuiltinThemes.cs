/*
 * Five ready-made portal themes, each a static readonly ThemeDefinition built once when the class
 * is first used. Every theme pairs a Light and a Dark color set with the same named slots, all
 * written as CSS color strings. Fonts, sizes, radius and shadows sit on the ThemeDefinition
 * itself, so one value serves both modes. No theme sets the init-only properties, so all five keep
 * the record's default header, sidebar and code block styles and leave both font name properties
 * null. These fields are shared instances, so a with expression yields a changed copy without
 * touching the preset.
 */
namespace Qualetro.Modules.Documentation.Infrastructure.Portal.Theming;

/// <summary>Pre-defined themes: Default, Midnight, Forest, Minimal, Sunset</summary>
public static class BuiltinThemes
{
    /// <summary>
    /// Indigo theme. Its Name is the lowercase "default", not the field name. PrimarySoft and
    /// SidebarActiveBg restate Primary as rgba with a low alpha: light Primary #4f46e5 is 0x4f,
    /// 0x46, 0xe5 = 79, 70, 229, giving rgba(79,70,229,.1), and .08 for the active sidebar row. In
    /// the dark set, #6366f1 = 99, 102, 241 at .15 fills both slots. It is the only theme with
    /// neutral black shadows and a two-layer ShadowMd.
    /// </summary>
    public static readonly ThemeDefinition Default = new ThemeDefinition(
        Name: "default",
        Light: new(
            Primary: "#4f46e5", PrimaryHover: "#4338ca", PrimaryLight: "#818cf8", PrimarySoft: "rgba(79,70,229,.1)",
            Text: "#0f172a", TextSecondary: "#475569", TextTertiary: "#94a3b8",
            Bg: "#ffffff", BgSecondary: "#f8fafc", BgTertiary: "#f1f5f9",
            Border: "#e2e8f0", BorderHover: "#cbd5e1",
            Code: "#1e293b", CodeBg: "#f8fafc", Link: "#4f46e5",
            Success: "#10b981", Warning: "#f59e0b", Error: "#ef4444",
            HeaderBg: "#ffffff", HeaderText: "#0f172a",
            SidebarBg: "#ffffff", SidebarActiveBg: "rgba(79,70,229,.08)", SidebarHoverBg: "#f8fafc"
        ),
        Dark: new(
            Primary: "#6366f1", PrimaryHover: "#818cf8", PrimaryLight: "#a5b4fc", PrimarySoft: "rgba(99,102,241,.15)",
            Text: "#f8fafc", TextSecondary: "#94a3b8", TextTertiary: "#64748b",
            Bg: "#0f172a", BgSecondary: "#1e293b", BgTertiary: "#334155",
            Border: "#334155", BorderHover: "#475569",
            Code: "#e2e8f0", CodeBg: "#0f172a", Link: "#818cf8",
            Success: "#34d399", Warning: "#fbbf24", Error: "#f87171",
            HeaderBg: "#0f172a", HeaderText: "#f8fafc",
            SidebarBg: "#0f172a", SidebarActiveBg: "rgba(99,102,241,.15)", SidebarHoverBg: "#1e293b"
        ),
        FontFamily: "'Inter', system-ui, -apple-system, sans-serif",
        CodeFontFamily: "'JetBrains Mono', ui-monospace, monospace",
        FontSizeBase: "16px", LineHeight: "1.7", ContentMaxWidth: "768px",
        SidebarWidth: "260px", BorderRadius: "8px",
        ShadowSm: "0 1px 2px rgba(0,0,0,.05)",
        ShadowMd: "0 4px 6px rgba(0,0,0,.1), 0 2px 4px rgba(0,0,0,.06)"
    );

    /// <summary>
    /// Violet theme. It is the only one whose light backgrounds, header and sidebar are tinted
    /// (#faf5ff) rather than pure white. Both shadows use rgba(124,58,237), which is light Primary
    /// #7c3aed. Since shadows are not per mode, the dark set shows that same violet rather than its
    /// own Primary #8b5cf6 = 139, 92, 246.
    /// </summary>
    public static readonly ThemeDefinition Midnight = new ThemeDefinition(
        Name: "midnight",
        Light: new(
            Primary: "#7c3aed", PrimaryHover: "#6d28d9", PrimaryLight: "#a78bfa", PrimarySoft: "rgba(124,58,237,.1)",
            Text: "#1a1a2e", TextSecondary: "#4b5563", TextTertiary: "#9ca3af",
            Bg: "#faf5ff", BgSecondary: "#f3f0ff", BgTertiary: "#e8e0ff",
            Border: "#ddd6fe", BorderHover: "#c4b5fd",
            Code: "#1a1a2e", CodeBg: "#faf5ff", Link: "#7c3aed",
            Success: "#10b981", Warning: "#f59e0b", Error: "#ef4444",
            HeaderBg: "#faf5ff", HeaderText: "#1a1a2e",
            SidebarBg: "#faf5ff", SidebarActiveBg: "rgba(124,58,237,.08)", SidebarHoverBg: "#f3f0ff"
        ),
        Dark: new(
            Primary: "#8b5cf6", PrimaryHover: "#a78bfa", PrimaryLight: "#c4b5fd", PrimarySoft: "rgba(139,92,246,.15)",
            Text: "#e2e8f0", TextSecondary: "#94a3b8", TextTertiary: "#64748b",
            Bg: "#0d0d1a", BgSecondary: "#1a1a2e", BgTertiary: "#2d2d4a",
            Border: "#2d2d4a", BorderHover: "#3d3d5a",
            Code: "#e2e8f0", CodeBg: "#0d0d1a", Link: "#a78bfa",
            Success: "#34d399", Warning: "#fbbf24", Error: "#f87171",
            HeaderBg: "#0d0d1a", HeaderText: "#e2e8f0",
            SidebarBg: "#0d0d1a", SidebarActiveBg: "rgba(139,92,246,.15)", SidebarHoverBg: "#1a1a2e"
        ),
        FontFamily: "'Inter', system-ui, -apple-system, sans-serif",
        CodeFontFamily: "'JetBrains Mono', ui-monospace, monospace",
        FontSizeBase: "16px", LineHeight: "1.7", ContentMaxWidth: "768px",
        SidebarWidth: "260px", BorderRadius: "8px",
        ShadowSm: "0 1px 2px rgba(124,58,237,.05)",
        ShadowMd: "0 4px 6px rgba(124,58,237,.1)"
    );

    /// <summary>
    /// Green theme. Its light body and header text is dark green #064e3b, not a slate tone. Shadows
    /// tint with rgba(5,150,105), i.e. light Primary #059669. In the dark set, Link and Success
    /// share #34d399, which is also the light PrimaryLight.
    /// </summary>
    public static readonly ThemeDefinition Forest = new ThemeDefinition(
        Name: "forest",
        Light: new(
            Primary: "#059669", PrimaryHover: "#047857", PrimaryLight: "#34d399", PrimarySoft: "rgba(5,150,105,.1)",
            Text: "#064e3b", TextSecondary: "#475569", TextTertiary: "#94a3b8",
            Bg: "#ffffff", BgSecondary: "#ecfdf5", BgTertiary: "#d1fae5",
            Border: "#a7f3d0", BorderHover: "#6ee7b7",
            Code: "#064e3b", CodeBg: "#ecfdf5", Link: "#059669",
            Success: "#10b981", Warning: "#f59e0b", Error: "#ef4444",
            HeaderBg: "#ffffff", HeaderText: "#064e3b",
            SidebarBg: "#ffffff", SidebarActiveBg: "rgba(5,150,105,.08)", SidebarHoverBg: "#ecfdf5"
        ),
        Dark: new(
            Primary: "#10b981", PrimaryHover: "#34d399", PrimaryLight: "#a7f3d0", PrimarySoft: "rgba(16,185,129,.15)",
            Text: "#ecfdf5", TextSecondary: "#94a3b8", TextTertiary: "#64748b",
            Bg: "#022c22", BgSecondary: "#064e3b", BgTertiary: "#065f46",
            Border: "#065f46", BorderHover: "#047857",
            Code: "#d1fae5", CodeBg: "#022c22", Link: "#34d399",
            Success: "#34d399", Warning: "#fbbf24", Error: "#f87171",
            HeaderBg: "#022c22", HeaderText: "#ecfdf5",
            SidebarBg: "#022c22", SidebarActiveBg: "rgba(16,185,129,.15)", SidebarHoverBg: "#064e3b"
        ),
        FontFamily: "'Inter', system-ui, -apple-system, sans-serif",
        CodeFontFamily: "'JetBrains Mono', ui-monospace, monospace",
        FontSizeBase: "16px", LineHeight: "1.7", ContentMaxWidth: "768px",
        SidebarWidth: "260px", BorderRadius: "8px",
        ShadowSm: "0 1px 2px rgba(5,150,105,.05)",
        ShadowMd: "0 4px 6px rgba(5,150,105,.1)"
    );

    /// <summary>
    /// Monochrome theme. In light mode, Primary, Text, Link and Success are all #171717; in dark
    /// mode they are all near-white. Warning is gray, so only Error (#dc2626 in both modes) carries
    /// a hue. It is the only theme that changes layout: sidebar 220px instead of 260px and radius
    /// 6px instead of 8px. Both shadows are the CSS keyword none. Its SidebarActiveBg alpha (.04)
    /// is below PrimarySoft (.06) in both modes, while the other themes use .08 against .1 in light
    /// and .15 for both in dark.
    /// </summary>
    public static readonly ThemeDefinition Minimal = new ThemeDefinition(
        Name: "minimal",
        Light: new(
            Primary: "#171717", PrimaryHover: "#262626", PrimaryLight: "#525252", PrimarySoft: "rgba(23,23,23,.06)",
            Text: "#171717", TextSecondary: "#525252", TextTertiary: "#a3a3a3",
            Bg: "#ffffff", BgSecondary: "#fafafa", BgTertiary: "#f5f5f5",
            Border: "#e5e5e5", BorderHover: "#d4d4d4",
            Code: "#171717", CodeBg: "#fafafa", Link: "#171717",
            Success: "#171717", Warning: "#a3a3a3", Error: "#dc2626",
            HeaderBg: "#ffffff", HeaderText: "#171717",
            SidebarBg: "#ffffff", SidebarActiveBg: "rgba(23,23,23,.04)", SidebarHoverBg: "#fafafa"
        ),
        Dark: new(
            Primary: "#f5f5f5", PrimaryHover: "#d4d4d4", PrimaryLight: "#a3a3a3", PrimarySoft: "rgba(245,245,245,.06)",
            Text: "#fafafa", TextSecondary: "#a3a3a3", TextTertiary: "#737373",
            Bg: "#0a0a0a", BgSecondary: "#171717", BgTertiary: "#262626",
            Border: "#262626", BorderHover: "#404040",
            Code: "#fafafa", CodeBg: "#171717", Link: "#f5f5f5",
            Success: "#fafafa", Warning: "#737373", Error: "#dc2626",
            HeaderBg: "#0a0a0a", HeaderText: "#fafafa",
            SidebarBg: "#0a0a0a", SidebarActiveBg: "rgba(245,245,245,.04)", SidebarHoverBg: "#171717"
        ),
        FontFamily: "'Inter', system-ui, -apple-system, sans-serif",
        CodeFontFamily: "'JetBrains Mono', ui-monospace, monospace",
        FontSizeBase: "16px", LineHeight: "1.7", ContentMaxWidth: "768px",
        SidebarWidth: "220px", BorderRadius: "6px",
        ShadowSm: "none",
        ShadowMd: "none"
    );

    /// <summary>
    /// Orange theme. Light Primary #ea580c = 234, 88, 12 feeds PrimarySoft, SidebarActiveBg and
    /// both shadows. Dark Primary #f97316 = 249, 115, 22 feeds the dark tints. Dark PrimaryLight
    /// and Link reuse #fdba74, the light PrimaryLight. Dark backgrounds are warm browns, but
    /// TextSecondary and TextTertiary keep the slate #94a3b8 and #64748b found in the other colored
    /// dark sets.
    /// </summary>
    public static readonly ThemeDefinition Sunset = new ThemeDefinition(
        Name: "sunset",
        Light: new(
            Primary: "#ea580c", PrimaryHover: "#c2410c", PrimaryLight: "#fdba74", PrimarySoft: "rgba(234,88,12,.1)",
            Text: "#431407", TextSecondary: "#57534e", TextTertiary: "#a8a29e",
            Bg: "#ffffff", BgSecondary: "#fff7ed", BgTertiary: "#ffedd5",
            Border: "#fed7aa", BorderHover: "#fdba74",
            Code: "#431407", CodeBg: "#fff7ed", Link: "#ea580c",
            Success: "#10b981", Warning: "#f59e0b", Error: "#ef4444",
            HeaderBg: "#ffffff", HeaderText: "#431407",
            SidebarBg: "#ffffff", SidebarActiveBg: "rgba(234,88,12,.08)", SidebarHoverBg: "#fff7ed"
        ),
        Dark: new(
            Primary: "#f97316", PrimaryHover: "#fb923c", PrimaryLight: "#fdba74", PrimarySoft: "rgba(249,115,22,.15)",
            Text: "#fff7ed", TextSecondary: "#94a3b8", TextTertiary: "#64748b",
            Bg: "#1c1410", BgSecondary: "#292524", BgTertiary: "#44403c",
            Border: "#44403c", BorderHover: "#57534e",
            Code: "#ffedd5", CodeBg: "#1c1410", Link: "#fdba74",
            Success: "#34d399", Warning: "#fbbf24", Error: "#f87171",
            HeaderBg: "#1c1410", HeaderText: "#fff7ed",
            SidebarBg: "#1c1410", SidebarActiveBg: "rgba(249,115,22,.15)", SidebarHoverBg: "#292524"
        ),
        FontFamily: "'Inter', system-ui, -apple-system, sans-serif",
        CodeFontFamily: "'JetBrains Mono', ui-monospace, monospace",
        FontSizeBase: "16px", LineHeight: "1.7", ContentMaxWidth: "768px",
        SidebarWidth: "260px", BorderRadius: "8px",
        ShadowSm: "0 1px 2px rgba(234,88,12,.05)",
        ShadowMd: "0 4px 6px rgba(234,88,12,.1)"
    );
}
