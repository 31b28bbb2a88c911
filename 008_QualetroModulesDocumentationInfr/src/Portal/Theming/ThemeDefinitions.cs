using System.Collections.Generic;

namespace Qualetro.Modules.Documentation.Infrastructure.Portal.Theming;

/// <summary>
/// Runtime theme definitions: per-mode colour tokens plus per-tier component styles,
/// code-block style, and font stacks.
/// </summary>
public static class ThemeDefinitions
{
    /// <summary>
    /// Keys are matched case-insensitively, so "Clean" and "CLEAN" resolve to the same theme. Every
    /// factory runs once, when the class is first touched, and the definitions are then shared by
    /// all callers.
    /// </summary>
    private static readonly Dictionary<string, ThemeDefinition> Themes = new(StringComparer.OrdinalIgnoreCase)
    {
        ["clean"] = CreateCleanTheme(),
        ["developer"] = CreateDeveloperTheme(),
        ["enterprise"] = CreateEnterpriseTheme(),
        ["modern"] = CreateModernTheme(),
        ["classic"] = CreateClassicTheme(),
        ["clay"] = CreateClayTheme(),
        ["qualetro"] = CreateQualetroTheme(),
        ["maple"] = CreateMapleTheme(),
        ["mono"] = CreateMonoTheme()
    };

    /// <summary>
    /// Unknown names fall back to "clean", so a caller never gets null for a missing theme. The
    /// name is normalized first, so "anthropic" resolves to the "clay" entry. Normalization passes
    /// null through unchanged, and the dictionary lookup throws on a null key.
    /// </summary>
    public static ThemeDefinition GetTheme(string name)
        => Themes.GetValueOrDefault(NormalizeThemeName(name)) ?? Themes["clean"];

    /// <summary>
    /// Resolve a theme name into a canonical key. The legacy name "anthropic"
    /// maps to the renamed Clay palette.
    /// </summary>
    public static string NormalizeThemeName(string name)
        => string.Equals(name, "anthropic", StringComparison.OrdinalIgnoreCase)
            ? "clay"
            : name;

    /// <summary>
    /// Lists only the registered keys. The alias "anthropic" is not in this list, even though
    /// GetTheme accepts it.
    /// </summary>
    public static IReadOnlyCollection<string> AvailableThemes => Themes.Keys;

    // ═══════════════════════════════════════════════════════════════════════════
    //  Theme 1 — CLEAN
    //  Substantial whitespace, one restrained accent,
    //  content-first hierarchy, cool ink.
    // ═══════════════════════════════════════════════════════════════════════════

    private static ThemeDefinition CreateCleanTheme()
    {
        // The first eighteen arguments are named colour tokens. The six trailing positional
        // colours follow the same order in every palette, so a change to the constructor's
        // parameter order shifts all nine themes at once. In every light set the last five are the
        // same shared values.
        var light = new ThemeColorSet(
            Primary: "#1f2532",
            PrimaryForeground: "#ffffff",
            Accent: "#44546e",
            AccentForeground: "#ffffff",
            Background: "#fdfdfb",
            Surface: "#f6f5f1",
            SurfaceHover: "#efede7",
            Text: "#1b2130",
            TextMuted: "#5d6470",
            Border: "#e6e3db",
            CodeBackground: "#f1efe9",
            CodeText: "#2a3040",
            HeaderBackground: "#fdfdfb",
            HeaderText: "#1b2130",
            SidebarBackground: "#fdfdfb",
            SidebarText: "#565d6b",
            SidebarActiveBackground: "#efede7",
            LinkColor: "#31405c",
            "#1f2532",
            "#10b981",
            "#f59e0b",
            "#3b82f6",
            "#ef4444",
            "#8b5cf6");

        // Dark: cool ink slate with the same restrained accent philosophy.
        // The accent flips from dark ink to a near-white ink.
        var dark = new ThemeColorSet(
            Primary: "#e8e6e0",                // near-white ink accent
            PrimaryForeground: "#15171c",        // dark ink for legible text on the light accent
            Accent: "#8fa0b8",
            AccentForeground: "#15171c",
            Background: "#15171c",
            Surface: "#1d2026",
            SurfaceHover: "#262a31",
            Text: "#eceae4",
            TextMuted: "#9a9fa9",
            Border: "#2a2e36",
            CodeBackground: "#1d2026",
            CodeText: "#dcdad2",
            HeaderBackground: "#15171c",
            HeaderText: "#eceae4",
            SidebarBackground: "#15171c",
            SidebarText: "#9a9fa9",
            SidebarActiveBackground: "#262a31",
            LinkColor: "#a8b4cc",
            "#c4cddd",
            "#34d399",
            "#fbbf24",
            "#60a5fa",
            "#f87171",
            "#a78bfa");

        // The font stacks list fallbacks after the webfont, so text still renders with platform
        // fonts when the named family does not load. GoogleFontName and GoogleCodeFontName are set
        // separately from the stacks, so renaming a family means changing both places.
        return new ThemeDefinition(
            Name: "clean",
            Light: light,
            Dark: dark,
            // Geist: tight geometry, designed for product UI. Falls through to
            // platform fonts when the webfont is unreachable.
            FontFamily: "'Geist', -apple-system, BlinkMacSystemFont, 'Segoe UI', Roboto, sans-serif",
            CodeFontFamily: "'Geist Mono', ui-monospace, 'SF Mono', SFMono-Regular, Consolas, monospace",
            FontSizeBase: "1rem",
            LineHeight: "1.7",
            ContentMaxWidth: "52rem",
            SidebarWidth: "16rem",
            BorderRadius: "0.5rem",
            // Soft, single-tier shadow — no drop shadow spam, just enough to lift
            // the code-block surface from the page without competing with the prose.
            ShadowSm: "0 1px 2px 0 rgba(24, 22, 16, 0.04)",
            ShadowMd: "0 4px 12px -2px rgba(24, 22, 16, 0.08), 0 2px 4px -2px rgba(24, 22, 16, 0.05)")
        {
            HeaderStyle = "glass",       // sleek, sticky, blurred — the visible polish
            SidebarStyle = "clean",      // top rule only; no side border
            CodeBlockStyle = "bordered", // surface + border + soft radius
            GoogleFontName = "Geist",
            GoogleCodeFontName = "Geist Mono"
        };
    }

    // ═══════════════════════════════════════════════════════════════════════════
    //  Theme 2 — DEVELOPER (Vercel / Linear inspired)
    //  Inspired by: https://vercel.com — severe monochrome, single success-green
    //  accent, near-invisible borders, mono-heavy code blocks.
    // ═══════════════════════════════════════════════════════════════════════════

    private static ThemeDefinition CreateDeveloperTheme()
    {
        // This light palette sets CodeBackground dark (#27272a) with light mint code text. Code
        // blocks therefore stay dark in both modes, and a change here needs a contrast check
        // against CodeText.
        var light = new ThemeColorSet(
            Primary: "#00dc82",           // Vercel's signature success-green accent
            PrimaryForeground: "#111111",   // deep-black text on the bright green
            Accent: "#0ea5e9",        // sky blue for link accents / complementary
            AccentForeground: "#ffffff",
            Background: "#fafafa",     // pure-leaning-cool white page
            Surface: "#f4f4f5",        // barely-there zinc grey
            SurfaceHover: "#e4e4e7",
            Text: "#18181b",           // zinc-900
            TextMuted: "#71717a",      // zinc-500
            Border: "#e4e4e7",         // zinc-200 — near-invisible
            CodeBackground: "#27272a", // dark even on light theme
            CodeText: "#a1f5c5",       // green-tinted code text
            HeaderBackground: "#18181b",
            HeaderText: "#fafafa",
            SidebarBackground: "#fafafa",
            SidebarText: "#52525b",   // zinc-600
            SidebarActiveBackground: "#ecfdf5",
            LinkColor: "#059669",
            "#047857",
            "#10b981",
            "#f59e0b",
            "#3b82f6",
            "#ef4444",
            "#8b5cf6");

        // Dark: Vercel's true pitch-black with green-tinted text accents.
        // The success-green accent carries over; sky-cyan takes the support role.
        var dark = new ThemeColorSet(
            Primary: "#00dc82",                // success-green accent carries over
            PrimaryForeground: "#111111",        // deep-black text on the green
            Accent: "#38bdf8",             // sky cyan support tone
            AccentForeground: "#0c1523",
            Background: "#111111",      // true black — Vercel signature
            Surface: "#1a1a1a",         // zinc-900-esque
            SurfaceHover: "#262626",
            Text: "#ededed",            // near-white
            TextMuted: "#a1a1aa",       // zinc-400
            Border: "#2e2e2e",          // zinc-800
            CodeBackground: "#0a0a0a",  // deepest black for code blocks
            CodeText: "#a1f5c5",        // mint-green (signature accent)
            HeaderBackground: "#0a0a0a",
            HeaderText: "#ededed",
            SidebarBackground: "#141414",
            SidebarText: "#a1a1aa",
            SidebarActiveBackground: "#0a2e1a",
            LinkColor: "#00dc82",
            "#34d399",
            "#34d399",
            "#fbbf24",
            "#60a5fa",
            "#f87171",
            "#a78bfa");

        // The base size is 0.9375rem, which is 15px at a 16px root, one pixel smaller than the
        // 1rem themes. The header style is "branded" because the light header background (#18181b)
        // is dark.
        return new ThemeDefinition(
            Name: "developer",
            Light: light,
            Dark: dark,
            FontFamily: "Inter, -apple-system, BlinkMacSystemFont, 'Segoe UI', Roboto, sans-serif",
            CodeFontFamily: "'JetBrains Mono', 'Fira Code', 'SF Mono', Consolas, monospace",
            FontSizeBase: "0.9375rem",  // Vercel-tight
            LineHeight: "1.7",
            ContentMaxWidth: "50rem",
            SidebarWidth: "15rem",
            BorderRadius: "0.375rem",   // tight, sharp corners — Vercel cards
            ShadowSm: "0 1px 2px 0 rgba(0, 0, 0, 0.1)",
            ShadowMd: "0 4px 6px -1px rgba(0, 0, 0, 0.15)")
        {
            HeaderStyle = "branded",     // dark header even on light content area
            SidebarStyle = "bordered",   // hard zinc-200 right border
            CodeBlockStyle = "elevated", // shadow + dark surface
            GoogleFontName = "Inter",
            GoogleCodeFontName = "JetBrains Mono"
        };
    }

    // ═══════════════════════════════════════════════════════════════════════════
    //  Theme 3 — ENTERPRISE (corporate documentation)
    //  Inspired by: IBM Carbon, Atlassian Help Center — corporate-grade navy
    //  primary, teal accent, formal types, strong header bar, high contrast.
    // ═══════════════════════════════════════════════════════════════════════════

    private static ThemeDefinition CreateEnterpriseTheme()
    {
        // The header background here is dark navy (#1e3a5f) with white header text, even though
        // the page itself is pale. Header colour and page colour have to be checked for contrast
        // separately.
        var light = new ThemeColorSet(
            Primary: "#1e40af",           // Tailwind blue-800 — strong, accessible
            PrimaryForeground: "#ffffff",
            Accent: "#0d9488",        // teal accent — corporate sophistication (WCAG AA)
            AccentForeground: "#ffffff",
            Background: "#f8f9fa",     // very pale grey
            Surface: "#ffffff",        // crisp white cards
            SurfaceHover: "#f1f3f5",
            Text: "#212529",           // bootstrap-grey-900
            TextMuted: "#6c757d",      // WCAG AA on white
            Border: "#dee2e6",         // clear separator
            CodeBackground: "#f1f3f5",
            CodeText: "#1e293b",       // slate-800
            HeaderBackground: "#1e3a5f", // deep navy header bar
            HeaderText: "#ffffff",
            SidebarBackground: "#ffffff",
            SidebarText: "#495057",   // bootstrap grey-700
            SidebarActiveBackground: "#e8f0fe",
            LinkColor: "#1e40af",
            "#1e3a8a",
            "#10b981",
            "#f59e0b",
            "#3b82f6",
            "#ef4444",
            "#8b5cf6");

        // Dark: a sandwiched dark navy / near-black. The accent flips from deep
        // corporate-blue to a brighter royal-blue so links stay AA against the
        // near-black content well — the navy header bar keeps its own chrome
        // tokens (HeaderBackground / SidebarBackground) so the corporate
        // navy identity is preserved.
        var dark = new ThemeColorSet(
            Primary: "#5b8def",                // bright royal blue — AA on #0f172a
            PrimaryForeground: "#0f172a",        // dark navy for legible text on blue
            Accent: "#2dd4bf",             // bright teal counterpoint
            AccentForeground: "#0f172a",
            Background: "#0f172a",      // very-dark deep navy
            Surface: "#1e293b",         // deep slate
            SurfaceHover: "#28374b",   // hover bump, fine-tuned to navy
            Text: "#e2e8f0",            // slate-200 (corporate light)
            TextMuted: "#94a3b8",       // slate-400
            Border: "#334155",          // slate-700
            CodeBackground: "#0b1120",  // deep-black-navy
            CodeText: "#cbd5e1",        // slate-300
            HeaderBackground: "#0b1324",// near-black navy header bar
            HeaderText: "#e2e8f0",
            SidebarBackground: "#131f33",
            SidebarText: "#94a3b8",
            SidebarActiveBackground: "#1e3a5f",
            LinkColor: "#5b8def",
            "#7da8f5",
            "#34d399",
            "#fbbf24",
            "#60a5fa",
            "#f87171",
            "#a78bfa");

        // A radius of 0.25rem is 4px at a 16px root. The content column is 54rem, the widest of
        // these themes, to leave room for tables.
        return new ThemeDefinition(
            Name: "enterprise",
            Light: light,
            Dark: dark,
            FontFamily: "'Source Sans 3', 'Segoe UI', -apple-system, BlinkMacSystemFont, Roboto, 'Helvetica Neue', Arial, sans-serif",
            CodeFontFamily: "'IBM Plex Mono', Consolas, 'Courier New', monospace",
            FontSizeBase: "1rem",        // professional 16px base
            LineHeight: "1.65",          // tight enough for dense reference docs
            ContentMaxWidth: "54rem",    // wider for tables / matrices
            SidebarWidth: "17rem",
            BorderRadius: "0.25rem",     // 4 px — subtle corporate softening
            ShadowSm: "0 1px 3px rgba(0, 0, 0, 0.08)",
            ShadowMd: "0 4px 12px rgba(0, 0, 0, 0.12)")
        {
            HeaderStyle = "branded",     // strong navy bar across layout
            SidebarStyle = "bordered",   // visible panel framing
            CodeBlockStyle = "flat",     // serious, no decoration
            GoogleFontName = "Source Sans 3",
            GoogleCodeFontName = "IBM Plex Mono"
        };
    }

    // ═══════════════════════════════════════════════════════════════════════════
    //  Theme 4 — MODERN (Linear / Stripe / Notion inspired)
    //  Inspired by: https://linear.app — soft violet primary,
    //  vibrant pink accent, off-white warm neutrals,
    //  floating sidebar, frosted-glass header.
    // ═══════════════════════════════════════════════════════════════════════════

    private static ThemeDefinition CreateModernTheme()
    {
        // CodeBackground and Surface share the same lavender (#faf5ff), so code blocks stand
        // out through border and shadow rather than through a colour difference.
        var light = new ThemeColorSet(
            Primary: "#8b5cf6",          // Linear-violet signature
            PrimaryForeground: "#ffffff",
            Accent: "#ec4899",       // Stripe-pink accent
            AccentForeground: "#ffffff",
            Background: "#ffffff",    // pure white page
            Surface: "#faf5ff",       // soft lavender surface
            SurfaceHover: "#f3e8ff", // active-state lavender
            Text: "#1c1917",          // warm grey stone-900
            TextMuted: "#78716c",     // stone-500
            Border: "#e7e5e4",        // stone-200
            CodeBackground: "#faf5ff",
            CodeText: "#4c1d95",      // violet-900 — code in brand color
            HeaderBackground: "#ffffff",
            HeaderText: "#1c1917",
            SidebarBackground: "#faf5ff",
            SidebarText: "#57534e",  // stone-600
            SidebarActiveBackground: "#ede9fe",
            LinkColor: "#7c3aed",
            "#6d28d9",
            "#10b981",
            "#f59e0b",
            "#3b82f6",
            "#ef4444",
            "#8b5cf6");

        // Dark: deep purple-near-black with soft violet glow. Accent flips from
        // soft-violet to bright lavender so it reads on dark backgrounds — the
        // bright-pink counterpoint stays as-is since it's already AA-strong.
        var dark = new ThemeColorSet(
            Primary: "#a78bfa",                  // bright lavender — AA on #0c0a09
            PrimaryForeground: "#1c1917",          // dark violet for legible text on lavender
            Accent: "#f472b6",
            AccentForeground: "#1c1917",
            Background: "#0c0a09",
            Surface: "#1c1917",             // deep stone
            SurfaceHover: "#292524",
            Text: "#fafaf9",                // stone-50
            TextMuted: "#a8a29e",           // stone-400
            Border: "#292524",              // stone-800
            CodeBackground: "#1c1917",
            CodeText: "#d8b4fe",            // violet-300 — code highlighted with brand
            HeaderBackground: "#0c0a09",
            HeaderText: "#fafaf9",
            SidebarBackground: "#1c1917",
            SidebarText: "#a8a29e",
            SidebarActiveBackground: "#2e1065", // violet-950
            LinkColor: "#a78bfa",      // violet-400
            "#c4b5fd",
            "#34d399",
            "#fbbf24",
            "#60a5fa",
            "#f87171",
            "#a78bfa");

        // The shadows are tinted with rgba(139, 92, 246), the same violet as the light accent
        // #8b5cf6. If the accent changes, the shadow tint should change with it.
        return new ThemeDefinition(
            Name: "modern",
            Light: light,
            Dark: dark,
            FontFamily: "'Plus Jakarta Sans', Inter, -apple-system, BlinkMacSystemFont, sans-serif",
            CodeFontFamily: "'Fira Code', 'JetBrains Mono', 'SF Mono', monospace",
            FontSizeBase: "1rem",        // standard 16 px
            LineHeight: "1.75",          // generous Stripe-like reading rhythm
            ContentMaxWidth: "50rem",    // medium-tight — pairs with floating sidebar
            SidebarWidth: "16rem",       // slightly wider for the floating panel
            BorderRadius: "0.75rem",     // 12 px — Linear's pillowy softness
            ShadowSm: "0 1px 3px rgba(139, 92, 246, 0.08)",  // violet-tinted shadow
            ShadowMd: "0 4px 14px rgba(139, 92, 246, 0.12)")
        {
            HeaderStyle = "glass",       // frosted glass — Linear / Stripe signature
            SidebarStyle = "floating",   // rounded panel with shadow
            CodeBlockStyle = "elevated", // shadow + violet hover glow
            GoogleFontName = "Plus Jakarta Sans",
            GoogleCodeFontName = "Fira Code"
        };
    }

    // ═══════════════════════════════════════════════════════════════════════════
    //  Theme 5 — CLASSIC (MSDN / TechNet / Adobe legacy tutorial inspired)
    //  Inspired by: https://learn.microsoft.com (legacy MSDN),
    //  old TechNet article layouts — full-width single column, serif body
    //  copy, blue + green accent, table-of-contents-first hierarchy, low-key.
    // ═══════════════════════════════════════════════════════════════════════════

    private static ThemeDefinition CreateClassicTheme()
    {
        // The light code text (#333333) is the same as the body text, so code stays monochrome and
        // is marked only by its background.
        var light = new ThemeColorSet(
            Primary: "#2980b9",          // legacy MSDN blue
            PrimaryForeground: "#ffffff",
            Accent: "#27ae60",       // success-green for secondary
            AccentForeground: "#ffffff",
            Background: "#fcfcfc",    // pale grey-white
            Surface: "#f5f5f5",       // pale neutral
            SurfaceHover: "#eeeeee",
            Text: "#333333",          // classic dark grey body
            TextMuted: "#757575",
            Border: "#dddddd",        // thin sharp borders
            CodeBackground: "#f5f5f5",
            CodeText: "#333333",      // monochrome code (legacy style)
            HeaderBackground: "#2c3e50",  // dark slate header bar
            HeaderText: "#ffffff",
            SidebarBackground: "#f5f5f5",
            SidebarText: "#555555",
            SidebarActiveBackground: "#e8f4fd", // legacy MSDN soft blue
            LinkColor: "#2980b9",
            "#1a5276",
            "#10b981",
            "#f59e0b",
            "#3b82f6",
            "#ef4444",
            "#8b5cf6");

        // Dark: "night reading" — softened monochrome with muted blue. Accent
        // flips from legacy-blue to bright legacy-sky so chrome and links stay
        // AA against the deep charcoal background.
        var dark = new ThemeColorSet(
            Primary: "#5dade2",                // bright legacy-sky — AA on #1b1b1f
            PrimaryForeground: "#1b1b1f",        // charcoal for legible text on sky
            Accent: "#58d68d",
            AccentForeground: "#1b1b1f",
            Background: "#1b1b1f",      // soft charcoal (not pure black)
            Surface: "#2a2a30",         // muted dark grey
            SurfaceHover: "#3a3a42",
            Text: "#e0e0e0",
            TextMuted: "#9e9e9e",
            Border: "#3a3a42",
            CodeBackground: "#2a2a30",
            CodeText: "#e0e0e0",
            HeaderBackground: "#1a252f",  // muted slate-navy header
            HeaderText: "#e0e0e0",
            SidebarBackground: "#222228",
            SidebarText: "#9e9e9e",
            SidebarActiveBackground: "#1a3a52",
            LinkColor: "#5dade2",
            "#85c1e9",
            "#34d399",
            "#fbbf24",
            "#60a5fa",
            "#f87171",
            "#a78bfa");

        // The base size of 1.0625rem is 17px at a 16px root. GoogleFontName is left unset, so only
        // the code font is named for loading and the serif body comes from the browser's fonts.
        return new ThemeDefinition(
            Name: "classic",
            Light: light,
            Dark: dark,
            FontFamily: "Georgia, 'Times New Roman', serif",  // serif body copy preserved
            CodeFontFamily: "'Source Code Pro', 'Courier New', Courier, monospace",
            FontSizeBase: "1.0625rem",  // legacy MSDN 17 px base — very readable serif
            LineHeight: "1.8",          // generous MSDN-era vertical rhythm
            ContentMaxWidth: "48rem",   // narrower — single-column tutorial feel
            SidebarWidth: "18rem",      // wide ToC for long legacy documentation
            BorderRadius: "0.25rem",    // 4 px sharp — legacy-site crispness
            ShadowSm: "0 1px 2px rgba(0, 0, 0, 0.06)",
            ShadowMd: "0 2px 8px rgba(0, 0, 0, 0.1)")
        {
            HeaderStyle = "minimal",     // looser header strip, no branding
            SidebarStyle = "bordered",   // visible legacy-style ToC frame
            CodeBlockStyle = "flat",     // monochrome, no surface
            GoogleCodeFontName = "Source Code Pro"
            // No GoogleFontName — the body copy stays on browser serif fonts.
        };
    }

    // ═══════════════════════════════════════════════════════════════════════════
    //  Theme 6 — CLAY (formerly ANTHROPIC)
    //  Inspired by: https://claude.com — warm parchment canvas with a refined
    //  Clay orange accent, generous whitespace, warm-toned neutrals.
    //
    //  NormalizeThemeName maps the legacy "anthropic" name to this theme so
    //  sites with themeName="anthropic" continue to render.
    // ═══════════════════════════════════════════════════════════════════════════

    private static ThemeDefinition CreateClayTheme()
    {
        // This is the palette that the legacy name "anthropic" resolves to through
        // NormalizeThemeName. Renaming the "clay" key would break that alias.
        var light = new ThemeColorSet(
            Primary: "#c96442",           // Clay signature (Claude Orange) — CTAs, primary brand
            PrimaryForeground: "#ffffff",   // white button text on the accent (AA)
            Accent: "#8b6c5c",        // warm-grey accent, complementary
            AccentForeground: "#ffffff",
            Background: "#faf9f7",     // warm parchment page
            Surface: "#ffffff",        // card surface — full white for polish
            SurfaceHover: "#f3f1ed",
            Text: "#1a1a1a",           // ink black
            TextMuted: "#6b6560",      // warm taupe-grey
            Border: "#e8e4df",         // soft neutral hairline
            CodeBackground: "#f5f3ef", // inset warm-grey
            CodeText: "#3d3229",       // deep espresso code text
            HeaderBackground: "#faf9f7",
            HeaderText: "#1a1a1a",
            SidebarBackground: "#faf9f7",
            SidebarText: "#6b6560",
            SidebarActiveBackground: "#f0ebe5",
            LinkColor: "#c96442",
            "#a84e30",
            "#10b981",
            "#f59e0b",
            "#3b82f6",
            "#ef4444",
            "#8b5cf6");

        // Dark: Claude-inspired deep charcoal base with the same parchment warmth
        // inverted into warm-cream text and warm-grey surfaces. Accent flips from
        // dark Clay-orange to brighter Claude-orange so it stays AA on dark.
        var dark = new ThemeColorSet(
            Primary: "#d4845f",                // bright Claude-orange — AA on #1a1816
            PrimaryForeground: "#1a1816",        // deep charcoal for legible text on orange
            Accent: "#a8907e",
            AccentForeground: "#1a1816",
            Background: "#1a1816",
            Surface: "#262320",             // warm-grey surface, deep clay
            SurfaceHover: "#332f2b",       // hover bump
            Text: "#ede9e3",                // warm cream (inverted ink)
            TextMuted: "#9a938b",           // warm taupe-grey
            Border: "#3a3530",              // soft warm hairline
            CodeBackground: "#221f1c",      // inset warm-grey, near-black
            CodeText: "#ddd5ca",            // soft cream-apricot
            HeaderBackground: "#1a1816",
            HeaderText: "#ede9e3",
            SidebarBackground: "#1f1c1a",
            SidebarText: "#9a938b",
            SidebarActiveBackground: "#352e28",
            LinkColor: "#d4845f",
            "#e0a080",
            "#34d399",
            "#fbbf24",
            "#60a5fa",
            "#f87171",
            "#a78bfa");

        // Only GoogleFontName is set. The code stack starts with platform monospace fonts, so no
        // code webfont is named for loading.
        return new ThemeDefinition(
            Name: "clay",
            Light: light,
            Dark: dark,
            FontFamily: "Inter, -apple-system, BlinkMacSystemFont, 'Segoe UI', Roboto, sans-serif",
            CodeFontFamily: "'SF Mono', SFMono-Regular, Consolas, " +
                            "'Liberation Mono', Menlo, monospace",
            FontSizeBase: "0.9375rem",  // Claude body — comfortable transcript rhythm
            LineHeight: "1.7",
            ContentMaxWidth: "50rem",   // medium-tight column for tutorial prose
            SidebarWidth: "16rem",
            BorderRadius: "0.5rem",     // pillowy 8 px
            ShadowSm: "0 1px 2px rgba(0, 0, 0, 0.04)",
            ShadowMd: "0 4px 8px rgba(0, 0, 0, 0.06)")
        {
            HeaderStyle = "glass",       // keep polished frosted-glass header
            SidebarStyle = "clean",      // top divider, no side border
            CodeBlockStyle = "bordered",  // surface + border, soft radius
            GoogleFontName = "Inter"
        };
    }

    // ═══════════════════════════════════════════════════════════════════════════
    //  Theme 7 — QUALETRO
    //  Inspired by the QualeTro wiki/brand reference: warm stone canvas,
    //  deep ink type, teal accent led by #287b71, restrained near-white ink ramp.
    // ═══════════════════════════════════════════════════════════════════════════

    private static ThemeDefinition CreateQualetroTheme()
    {
        // Border and SurfaceHover share the same value (#ebeae5), so a change to one does
        // not change the other, and the two should be kept in step by hand.
        var light = new ThemeColorSet(
            Primary: "#287b71",          // QualeTro teal — CTAs, brand, primary accents
            PrimaryForeground: "#ffffff",  // white button text on the accent (AA)
            Accent: "#1d8c7d",       // light teal for support states (AA)
            AccentForeground: "#ffffff",
            Background: "#f2f1ee",    // warm stone gallery
            Surface: "#fbfbf9",       // near-white wiki card
            SurfaceHover: "#ebeae5", // subtle warm border / active
            Text: "#0f1729",          // deep corporate ink
            TextMuted: "#6b7280",     // cool grey nav / meta
            Border: "#ebeae5",        // wiki card border
            CodeBackground: "#fbfbf9", // code inset on near-white
            CodeText: "#0f1729",
            HeaderBackground: "#f2f1ee",
            HeaderText: "#0f1729",
            SidebarBackground: "#fbfbf9",
            SidebarText: "#4a5160",  // slightly stronger than muted nav grey
            SidebarActiveBackground: "#e3ede9", // soft teal wash
            LinkColor: "#287b71",
            "#1f5e56",
            "#10b981",
            "#f59e0b",
            "#3b82f6",
            "#ef4444",
            "#8b5cf6");

        // Dark: inverted ink ramp with teal accent tuned for AA against #090d15.
        // The canvas mirrors the chrome so header/body/footer meet; the accent
        // flips to a brighter teal (#75c7bf) so chrome, links, button fills and
        // ToC dots stay legible against the near-black navy.
        var dark = new ThemeColorSet(
            Primary: "#75c7bf",                // bright teal — AA on #090d15
            PrimaryForeground: "#071218",        // deep navy for legible text on the bright teal button
            Accent: "#4ed0bf",             // brighter teal counterpoint
            AccentForeground: "#071218",
            Background: "#090d15",          // hex QualeTro canvas
            Surface: "#111622",             // hex QualeTro section
            SurfaceHover: "#1d2434",       // hover bump on the navy surface
            Text: "#f0f2f4",                // hex QualeTro light-text
            TextMuted: "#a2a8b4",           // muted slate for nav / meta — won't compete with body
            Border: "#212736",              // soft navy-slate card divide
            CodeBackground: "#111622",      // code-on-navy section
            CodeText: "#f0f2f4",
            HeaderBackground: "#090d15",    // solid navy header
            HeaderText: "#f0f2f4",
            SidebarBackground: "#111622",
            SidebarText: "#a2a8b4",
            SidebarActiveBackground: "#1a2a3a", // muted navy with teal hint
            LinkColor: "#75c7bf",
            "#9bd9d2",
            "#34d399",
            "#fbbf24",
            "#60a5fa",
            "#f87171",
            "#a78bfa");

        // Neither Google font property is set, so this theme names no webfont and relies entirely
        // on the platform stacks.
        return new ThemeDefinition(
            Name: "qualetro",
            Light: light,
            Dark: dark,
            // No webfont — platform-native render, also in offline / locked-down
            // corporate environments.
            FontFamily: "-apple-system, BlinkMacSystemFont, 'Segoe UI', Roboto, 'Helvetica Neue', Arial, sans-serif",
            CodeFontFamily: "'SF Mono', SFMono-Regular, Consolas, 'Liberation Mono', Menlo, monospace",
            FontSizeBase: "1rem",        // 16 px — wiki hero / body standard
            LineHeight: "1.75",          // generous reading rhythm
            ContentMaxWidth: "52rem",    // medium-wide column with navy brand frame
            SidebarWidth: "16rem",
            BorderRadius: "0.5rem",      // 8 px — mirrors QualeTro wiki's 8 px input radius
            ShadowSm: "0 1px 2px 0 rgba(15, 21, 36, 0.05)",  // navy-tinted, QualeTro signature
            ShadowMd: "0 4px 6px -1px rgba(15, 21, 36, 0.1), 0 2px 4px -2px rgba(15, 21, 36, 0.1)")
        {
            HeaderStyle = "glass",       // frosted-glass header
            SidebarStyle = "clean",      // top divider, no side border
            CodeBlockStyle = "bordered"  // surface inset + navy-soft 1 px border
        };
    }

    // ═══════════════════════════════════════════════════════════════════════════
    //  Theme 8 — MAPLE
    //  Warm ivory paper, gilded amber accent, espresso ink.
    // ═══════════════════════════════════════════════════════════════════════════

    private static ThemeDefinition CreateMapleTheme()
    {
        // The sixth light colour (#92400e) repeats Accent, so the two move separately if
        // either one is edited.
        var light = new ThemeColorSet(
            Primary: "#b45309",          // gilded amber — primary accent + buttons
            PrimaryForeground: "#ffffff",  // white button text on the accent (AA on the amber)
            Accent: "#92400e",       // deeper amber-brown support tone (AA)
            AccentForeground: "#ffffff",
            Background: "#fdfcfa",    // warm ivory paper
            Surface: "#f8f5f0",       // soft cream cards
            SurfaceHover: "#f1ece4",
            Text: "#292524",          // espresso ink
            TextMuted: "#78716c",     // warm taupe
            Border: "#e7e0d8",        // hairline warm border
            CodeBackground: "#f5f1ea",
            CodeText: "#44403c",
            HeaderBackground: "#fdfcfa",
            HeaderText: "#292524",
            SidebarBackground: "#fdfcfa",
            SidebarText: "#57534e",
            SidebarActiveBackground: "#f6ead9",
            LinkColor: "#b45309",
            "#92400e",
            "#10b981",
            "#f59e0b",
            "#3b82f6",
            "#ef4444",
            "#8b5cf6");

        // Dark: warm espresso surfaces with a brightened gilded accent (#fbbf24
        // clears AA against the dark ground). Mirrors the parchment warmth inverted.
        var dark = new ThemeColorSet(
            Primary: "#fbbf24",             // bright gilded amber — AA on #1c1917
            PrimaryForeground: "#292524",     // espresso for legible text on amber
            Accent: "#d6a256",
            AccentForeground: "#1c1917",
            Background: "#1c1917",
            Surface: "#292524",
            SurfaceHover: "#37322e",
            Text: "#f5f1ea",
            TextMuted: "#a8a29e",
            Border: "#37322e",
            CodeBackground: "#252220",
            CodeText: "#e7e0d8",
            HeaderBackground: "#1c1917",
            HeaderText: "#f5f1ea",
            SidebarBackground: "#1c1917",
            SidebarText: "#a8a29e",
            SidebarActiveBackground: "#3a2f1e",
            LinkColor: "#fbbf24",
            "#fcd34d",
            "#34d399",
            "#fbbf24",
            "#60a5fa",
            "#f87171",
            "#a78bfa");

        // The radius of 0.625rem is 10px at a 16px root, between the 8px and 12px themes. No
        // Google font is named.
        return new ThemeDefinition(
            Name: "maple",
            Light: light,
            Dark: dark,
            FontFamily: "-apple-system, BlinkMacSystemFont, 'Segoe UI', Roboto, 'Helvetica Neue', Arial, sans-serif",
            CodeFontFamily: "'SF Mono', SFMono-Regular, Consolas, 'Liberation Mono', Menlo, monospace",
            FontSizeBase: "1rem",
            LineHeight: "1.75",
            ContentMaxWidth: "50rem",
            SidebarWidth: "16rem",
            BorderRadius: "0.625rem",    // a touch softer than Qualetro — warmer, friendlier
            ShadowSm: "0 1px 2px rgba(41, 37, 36, 0.05)",
            ShadowMd: "0 4px 10px rgba(41, 37, 36, 0.08)")
        {
            HeaderStyle = "glass",
            SidebarStyle = "clean",
            CodeBlockStyle = "bordered"
        };
    }

    // ═══════════════════════════════════════════════════════════════════════════
    //  Theme 9 — MONO
    //  Pure monochrome, near-pitch-black
    //  surfaces, hairline grey borders, no brand color. The accent IS neutral:
    //  white on dark, black on light, so CTAs stay AA in both modes.
    // ═══════════════════════════════════════════════════════════════════════════

    private static ThemeDefinition CreateMonoTheme()
    {
        // The accent is near-black ink rather than a hue. In dark mode it flips to near-white, so
        // PrimaryForeground has to flip with it in each mode.
        var light = new ThemeColorSet(
            Primary: "#171717",          // near-black "accent" — the CTA is ink
            PrimaryForeground: "#ffffff",  // white button text on the ink (AA)
            Accent: "#525252",       // grey support tone
            AccentForeground: "#ffffff",
            Background: "#ffffff",    // pure white
            Surface: "#fafafa",       // barely-there grey surface
            SurfaceHover: "#f5f5f5",
            Text: "#0a0a0a",          // deep ink
            TextMuted: "#737373",     // mid grey
            Border: "#e5e5e5",        // hairline grey
            CodeBackground: "#f5f5f5",
            CodeText: "#262626",
            HeaderBackground: "#ffffff",
            HeaderText: "#0a0a0a",
            SidebarBackground: "#ffffff",
            SidebarText: "#525252",
            SidebarActiveBackground: "#f5f5f5",
            LinkColor: "#171717",
            "#404040",
            "#10b981",
            "#f59e0b",
            "#3b82f6",
            "#ef4444",
            "#8b5cf6");

        // Dark: near-pitch-black with panel grays.
        // The accent flips to near-white (#fafafa) for chrome and links, with
        // ink text on accent-filled buttons.
        var dark = new ThemeColorSet(
            Primary: "#fafafa",               // near-white accent for chrome & buttons
            PrimaryForeground: "#0a0a0a",       // ink for legible text on near-white
            Accent: "#a3a3a3",
            AccentForeground: "#0a0a0a",
            Background: "#0a0a0a",
            Surface: "#171717",
            SurfaceHover: "#262626",
            Text: "#fafafa",
            TextMuted: "#a3a3a3",
            Border: "#262626",
            CodeBackground: "#171717",
            CodeText: "#e5e5e5",
            HeaderBackground: "#0a0a0a",
            HeaderText: "#fafafa",
            SidebarBackground: "#0a0a0a",
            SidebarText: "#a3a3a3",
            SidebarActiveBackground: "#1f1f1f",
            LinkColor: "#fafafa",
            "#d4d4d4",
            "#34d399",
            "#fbbf24",
            "#60a5fa",
            "#f87171",
            "#a78bfa");

        // The base size of 0.9375rem is 15px at a 16px root. Only Inter is named for loading, and
        // code uses platform monospace fonts.
        return new ThemeDefinition(
            Name: "mono",
            Light: light,
            Dark: dark,
            FontFamily: "Inter, -apple-system, BlinkMacSystemFont, 'Segoe UI', Roboto, sans-serif",
            CodeFontFamily: "'SF Mono', SFMono-Regular, Consolas, 'Liberation Mono', Menlo, monospace",
            FontSizeBase: "0.9375rem",
            LineHeight: "1.75",
            ContentMaxWidth: "48rem",
            SidebarWidth: "15rem",
            BorderRadius: "0.5rem",
            ShadowSm: "0 1px 2px rgba(0, 0, 0, 0.04)",
            ShadowMd: "0 4px 10px rgba(0, 0, 0, 0.06)")
        {
            HeaderStyle = "glass",
            SidebarStyle = "clean",
            CodeBlockStyle = "bordered",
            GoogleFontName = "Inter"
        };
    }
}
