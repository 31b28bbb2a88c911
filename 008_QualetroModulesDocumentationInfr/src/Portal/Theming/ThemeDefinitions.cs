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
            cssBlue: "#1f2532",
            cssBlueContrast: "#ffffff",
            cssNeutral: "#44546e",
            cssNeutralContrast: "#ffffff",
            cssBackground: "#fdfdfb",
            cssSurface: "#f6f5f1",
            cssSurfaceActive: "#efede7",
            cssText: "#1b2130",
            cssTextMuted: "#5d6470",
            cssBorder: "#e6e3db",
            cssCodeBackground: "#f1efe9",
            cssCodeText: "#2a3040",
            cssHeaderBackground: "#fdfdfb",
            cssHeaderColor: "#1b2130",
            cssSidebarBackground: "#fdfdfb",
            cssSidebarColor: "#565d6b",
            cssSelectionBackground: "#efede7",
            cssSelectionColor: "#31405c",
            "#1f2532",
            "#10b981",
            "#f59e0b",
            "#3b82f6",
            "#ef4444",
            "#8b5cf6");

        // Dark: cool ink slate with the same restrained accent philosophy.
        // The accent flips from dark ink to a near-white ink.
        var dark = new ThemeColorSet(
            cssBlue: "#e8e6e0",                // near-white ink accent
            cssBlueContrast: "#15171c",        // dark ink for legible text on the light accent
            cssNeutral: "#8fa0b8",
            cssNeutralContrast: "#15171c",
            cssBackground: "#15171c",
            cssSurface: "#1d2026",
            cssSurfaceActive: "#262a31",
            cssText: "#eceae4",
            cssTextMuted: "#9a9fa9",
            cssBorder: "#2a2e36",
            cssCodeBackground: "#1d2026",
            cssCodeText: "#dcdad2",
            cssHeaderBackground: "#15171c",
            cssHeaderColor: "#eceae4",
            cssSidebarBackground: "#15171c",
            cssSidebarColor: "#9a9fa9",
            cssSelectionBackground: "#262a31",
            cssSelectionColor: "#a8b4cc",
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
            name: "clean",
            light: light,
            dark: dark,
            // Geist: tight geometry, designed for product UI. Falls through to
            // platform fonts when the webfont is unreachable.
            fontFamily: "'Geist', -apple-system, BlinkMacSystemFont, 'Segoe UI', Roboto, sans-serif",
            codeFontFamily: "'Geist Mono', ui-monospace, 'SF Mono', SFMono-Regular, Consolas, monospace",
            fontSizeBase: "1rem",
            lineHeight: "1.7",
            contentMaxWidth: "52rem",
            sidebarWidth: "16rem",
            borderRadius: "0.5rem",
            // Soft, single-tier shadow — no drop shadow spam, just enough to lift
            // the code-block surface from the page without competing with the prose.
            shadowSm: "0 1px 2px 0 rgba(24, 22, 16, 0.04)",
            shadowMd: "0 4px 12px -2px rgba(24, 22, 16, 0.08), 0 2px 4px -2px rgba(24, 22, 16, 0.05)")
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
        // This light palette sets cssCodeBackground dark (#27272a) with light mint code text. Code
        // blocks therefore stay dark in both modes, and a change here needs a contrast check
        // against cssCodeText.
        var light = new ThemeColorSet(
            cssBlue: "#00dc82",           // Vercel's signature success-green accent
            cssBlueContrast: "#111111",   // deep-black text on the bright green
            cssNeutral: "#0ea5e9",        // sky blue for link accents / complementary
            cssNeutralContrast: "#ffffff",
            cssBackground: "#fafafa",     // pure-leaning-cool white page
            cssSurface: "#f4f4f5",        // barely-there zinc grey
            cssSurfaceActive: "#e4e4e7",
            cssText: "#18181b",           // zinc-900
            cssTextMuted: "#71717a",      // zinc-500
            cssBorder: "#e4e4e7",         // zinc-200 — near-invisible
            cssCodeBackground: "#27272a", // dark even on light theme
            cssCodeText: "#a1f5c5",       // green-tinted code text
            cssHeaderBackground: "#18181b",
            cssHeaderColor: "#fafafa",
            cssSidebarBackground: "#fafafa",
            cssSidebarColor: "#52525b",   // zinc-600
            cssSelectionBackground: "#ecfdf5",
            cssSelectionColor: "#059669",
            "#047857",
            "#10b981",
            "#f59e0b",
            "#3b82f6",
            "#ef4444",
            "#8b5cf6");

        // Dark: Vercel's true pitch-black with green-tinted text accents.
        // The success-green accent carries over; sky-cyan takes the support role.
        var dark = new ThemeColorSet(
            cssBlue: "#00dc82",                // success-green accent carries over
            cssBlueContrast: "#111111",        // deep-black text on the green
            cssNeutral: "#38bdf8",             // sky cyan support tone
            cssNeutralContrast: "#0c1523",
            cssBackground: "#111111",      // true black — Vercel signature
            cssSurface: "#1a1a1a",         // zinc-900-esque
            cssSurfaceActive: "#262626",
            cssText: "#ededed",            // near-white
            cssTextMuted: "#a1a1aa",       // zinc-400
            cssBorder: "#2e2e2e",          // zinc-800
            cssCodeBackground: "#0a0a0a",  // deepest black for code blocks
            cssCodeText: "#a1f5c5",        // mint-green (signature accent)
            cssHeaderBackground: "#0a0a0a",
            cssHeaderColor: "#ededed",
            cssSidebarBackground: "#141414",
            cssSidebarColor: "#a1a1aa",
            cssSelectionBackground: "#0a2e1a",
            cssSelectionColor: "#00dc82",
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
            name: "developer",
            light: light,
            dark: dark,
            fontFamily: "Inter, -apple-system, BlinkMacSystemFont, 'Segoe UI', Roboto, sans-serif",
            codeFontFamily: "'JetBrains Mono', 'Fira Code', 'SF Mono', Consolas, monospace",
            fontSizeBase: "0.9375rem",  // Vercel-tight
            lineHeight: "1.7",
            contentMaxWidth: "50rem",
            sidebarWidth: "15rem",
            borderRadius: "0.375rem",   // tight, sharp corners — Vercel cards
            shadowSm: "0 1px 2px 0 rgba(0, 0, 0, 0.1)",
            shadowMd: "0 4px 6px -1px rgba(0, 0, 0, 0.15)")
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
            cssBlue: "#1e40af",           // Tailwind blue-800 — strong, accessible
            cssBlueContrast: "#ffffff",
            cssNeutral: "#0d9488",        // teal accent — corporate sophistication (WCAG AA)
            cssNeutralContrast: "#ffffff",
            cssBackground: "#f8f9fa",     // very pale grey
            cssSurface: "#ffffff",        // crisp white cards
            cssSurfaceActive: "#f1f3f5",
            cssText: "#212529",           // bootstrap-grey-900
            cssTextMuted: "#6c757d",      // WCAG AA on white
            cssBorder: "#dee2e6",         // clear separator
            cssCodeBackground: "#f1f3f5",
            cssCodeText: "#1e293b",       // slate-800
            cssHeaderBackground: "#1e3a5f", // deep navy header bar
            cssHeaderColor: "#ffffff",
            cssSidebarBackground: "#ffffff",
            cssSidebarColor: "#495057",   // bootstrap grey-700
            cssSelectionBackground: "#e8f0fe",
            cssSelectionColor: "#1e40af",
            "#1e3a8a",
            "#10b981",
            "#f59e0b",
            "#3b82f6",
            "#ef4444",
            "#8b5cf6");

        // Dark: a sandwiched dark navy / near-black. The accent flips from deep
        // corporate-blue to a brighter royal-blue so links stay AA against the
        // near-black content well — the navy header bar keeps its own chrome
        // tokens (cssHeaderBackground / cssSidebarBackground) so the corporate
        // navy identity is preserved.
        var dark = new ThemeColorSet(
            cssBlue: "#5b8def",                // bright royal blue — AA on #0f172a
            cssBlueContrast: "#0f172a",        // dark navy for legible text on blue
            cssNeutral: "#2dd4bf",             // bright teal counterpoint
            cssNeutralContrast: "#0f172a",
            cssBackground: "#0f172a",      // very-dark deep navy
            cssSurface: "#1e293b",         // deep slate
            cssSurfaceActive: "#28374b",   // hover bump, fine-tuned to navy
            cssText: "#e2e8f0",            // slate-200 (corporate light)
            cssTextMuted: "#94a3b8",       // slate-400
            cssBorder: "#334155",          // slate-700
            cssCodeBackground: "#0b1120",  // deep-black-navy
            cssCodeText: "#cbd5e1",        // slate-300
            cssHeaderBackground: "#0b1324",// near-black navy header bar
            cssHeaderColor: "#e2e8f0",
            cssSidebarBackground: "#131f33",
            cssSidebarColor: "#94a3b8",
            cssSelectionBackground: "#1e3a5f",
            cssSelectionColor: "#5b8def",
            "#7da8f5",
            "#34d399",
            "#fbbf24",
            "#60a5fa",
            "#f87171",
            "#a78bfa");

        // A radius of 0.25rem is 4px at a 16px root. The content column is 54rem, the widest of
        // these themes, to leave room for tables.
        return new ThemeDefinition(
            name: "enterprise",
            light: light,
            dark: dark,
            fontFamily: "'Source Sans 3', 'Segoe UI', -apple-system, BlinkMacSystemFont, Roboto, 'Helvetica Neue', Arial, sans-serif",
            codeFontFamily: "'IBM Plex Mono', Consolas, 'Courier New', monospace",
            fontSizeBase: "1rem",        // professional 16px base
            lineHeight: "1.65",          // tight enough for dense reference docs
            contentMaxWidth: "54rem",    // wider for tables / matrices
            sidebarWidth: "17rem",
            borderRadius: "0.25rem",     // 4 px — subtle corporate softening
            shadowSm: "0 1px 3px rgba(0, 0, 0, 0.08)",
            shadowMd: "0 4px 12px rgba(0, 0, 0, 0.12)")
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
        // cssCodeBackground and cssSurface share the same lavender (#faf5ff), so code blocks stand
        // out through border and shadow rather than through a colour difference.
        var light = new ThemeColorSet(
            cssBlue: "#8b5cf6",          // Linear-violet signature
            cssBlueContrast: "#ffffff",
            cssNeutral: "#ec4899",       // Stripe-pink accent
            cssNeutralContrast: "#ffffff",
            cssBackground: "#ffffff",    // pure white page
            cssSurface: "#faf5ff",       // soft lavender surface
            cssSurfaceActive: "#f3e8ff", // active-state lavender
            cssText: "#1c1917",          // warm grey stone-900
            cssTextMuted: "#78716c",     // stone-500
            cssBorder: "#e7e5e4",        // stone-200
            cssCodeBackground: "#faf5ff",
            cssCodeText: "#4c1d95",      // violet-900 — code in brand color
            cssHeaderBackground: "#ffffff",
            cssHeaderColor: "#1c1917",
            cssSidebarBackground: "#faf5ff",
            cssSidebarColor: "#57534e",  // stone-600
            cssSelectionBackground: "#ede9fe",
            cssSelectionColor: "#7c3aed",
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
            cssBlue: "#a78bfa",                  // bright lavender — AA on #0c0a09
            cssBlueContrast: "#1c1917",          // dark violet for legible text on lavender
            cssNeutral: "#f472b6",
            cssNeutralContrast: "#1c1917",
            cssBackground: "#0c0a09",
            cssSurface: "#1c1917",             // deep stone
            cssSurfaceActive: "#292524",
            cssText: "#fafaf9",                // stone-50
            cssTextMuted: "#a8a29e",           // stone-400
            cssBorder: "#292524",              // stone-800
            cssCodeBackground: "#1c1917",
            cssCodeText: "#d8b4fe",            // violet-300 — code highlighted with brand
            cssHeaderBackground: "#0c0a09",
            cssHeaderColor: "#fafaf9",
            cssSidebarBackground: "#1c1917",
            cssSidebarColor: "#a8a29e",
            cssSelectionBackground: "#2e1065", // violet-950
            cssSelectionColor: "#a78bfa",      // violet-400
            "#c4b5fd",
            "#34d399",
            "#fbbf24",
            "#60a5fa",
            "#f87171",
            "#a78bfa");

        // The shadows are tinted with rgba(139, 92, 246), the same violet as the light accent
        // #8b5cf6. If the accent changes, the shadow tint should change with it.
        return new ThemeDefinition(
            name: "modern",
            light: light,
            dark: dark,
            fontFamily: "'Plus Jakarta Sans', Inter, -apple-system, BlinkMacSystemFont, sans-serif",
            codeFontFamily: "'Fira Code', 'JetBrains Mono', 'SF Mono', monospace",
            fontSizeBase: "1rem",        // standard 16 px
            lineHeight: "1.75",          // generous Stripe-like reading rhythm
            contentMaxWidth: "50rem",    // medium-tight — pairs with floating sidebar
            sidebarWidth: "16rem",       // slightly wider for the floating panel
            borderRadius: "0.75rem",     // 12 px — Linear's pillowy softness
            shadowSm: "0 1px 3px rgba(139, 92, 246, 0.08)",  // violet-tinted shadow
            shadowMd: "0 4px 14px rgba(139, 92, 246, 0.12)")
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
            cssBlue: "#2980b9",          // legacy MSDN blue
            cssBlueContrast: "#ffffff",
            cssNeutral: "#27ae60",       // success-green for secondary
            cssNeutralContrast: "#ffffff",
            cssBackground: "#fcfcfc",    // pale grey-white
            cssSurface: "#f5f5f5",       // pale neutral
            cssSurfaceActive: "#eeeeee",
            cssText: "#333333",          // classic dark grey body
            cssTextMuted: "#757575",
            cssBorder: "#dddddd",        // thin sharp borders
            cssCodeBackground: "#f5f5f5",
            cssCodeText: "#333333",      // monochrome code (legacy style)
            cssHeaderBackground: "#2c3e50",  // dark slate header bar
            cssHeaderColor: "#ffffff",
            cssSidebarBackground: "#f5f5f5",
            cssSidebarColor: "#555555",
            cssSelectionBackground: "#e8f4fd", // legacy MSDN soft blue
            cssSelectionColor: "#2980b9",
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
            cssBlue: "#5dade2",                // bright legacy-sky — AA on #1b1b1f
            cssBlueContrast: "#1b1b1f",        // charcoal for legible text on sky
            cssNeutral: "#58d68d",
            cssNeutralContrast: "#1b1b1f",
            cssBackground: "#1b1b1f",      // soft charcoal (not pure black)
            cssSurface: "#2a2a30",         // muted dark grey
            cssSurfaceActive: "#3a3a42",
            cssText: "#e0e0e0",
            cssTextMuted: "#9e9e9e",
            cssBorder: "#3a3a42",
            cssCodeBackground: "#2a2a30",
            cssCodeText: "#e0e0e0",
            cssHeaderBackground: "#1a252f",  // muted slate-navy header
            cssHeaderColor: "#e0e0e0",
            cssSidebarBackground: "#222228",
            cssSidebarColor: "#9e9e9e",
            cssSelectionBackground: "#1a3a52",
            cssSelectionColor: "#5dade2",
            "#85c1e9",
            "#34d399",
            "#fbbf24",
            "#60a5fa",
            "#f87171",
            "#a78bfa");

        // The base size of 1.0625rem is 17px at a 16px root. GoogleFontName is left unset, so only
        // the code font is named for loading and the serif body comes from the browser's fonts.
        return new ThemeDefinition(
            name: "classic",
            light: light,
            dark: dark,
            fontFamily: "Georgia, 'Times New Roman', serif",  // serif body copy preserved
            codeFontFamily: "'Source Code Pro', 'Courier New', Courier, monospace",
            fontSizeBase: "1.0625rem",  // legacy MSDN 17 px base — very readable serif
            lineHeight: "1.8",          // generous MSDN-era vertical rhythm
            contentMaxWidth: "48rem",   // narrower — single-column tutorial feel
            sidebarWidth: "18rem",      // wide ToC for long legacy documentation
            borderRadius: "0.25rem",    // 4 px sharp — legacy-site crispness
            shadowSm: "0 1px 2px rgba(0, 0, 0, 0.06)",
            shadowMd: "0 2px 8px rgba(0, 0, 0, 0.1)")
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
            cssBlue: "#c96442",           // Clay signature (Claude Orange) — CTAs, primary brand
            cssBlueContrast: "#ffffff",   // white button text on the accent (AA)
            cssNeutral: "#8b6c5c",        // warm-grey accent, complementary
            cssNeutralContrast: "#ffffff",
            cssBackground: "#faf9f7",     // warm parchment page
            cssSurface: "#ffffff",        // card surface — full white for polish
            cssSurfaceActive: "#f3f1ed",
            cssText: "#1a1a1a",           // ink black
            cssTextMuted: "#6b6560",      // warm taupe-grey
            cssBorder: "#e8e4df",         // soft neutral hairline
            cssCodeBackground: "#f5f3ef", // inset warm-grey
            cssCodeText: "#3d3229",       // deep espresso code text
            cssHeaderBackground: "#faf9f7",
            cssHeaderColor: "#1a1a1a",
            cssSidebarBackground: "#faf9f7",
            cssSidebarColor: "#6b6560",
            cssSelectionBackground: "#f0ebe5",
            cssSelectionColor: "#c96442",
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
            cssBlue: "#d4845f",                // bright Claude-orange — AA on #1a1816
            cssBlueContrast: "#1a1816",        // deep charcoal for legible text on orange
            cssNeutral: "#a8907e",
            cssNeutralContrast: "#1a1816",
            cssBackground: "#1a1816",
            cssSurface: "#262320",             // warm-grey surface, deep clay
            cssSurfaceActive: "#332f2b",       // hover bump
            cssText: "#ede9e3",                // warm cream (inverted ink)
            cssTextMuted: "#9a938b",           // warm taupe-grey
            cssBorder: "#3a3530",              // soft warm hairline
            cssCodeBackground: "#221f1c",      // inset warm-grey, near-black
            cssCodeText: "#ddd5ca",            // soft cream-apricot
            cssHeaderBackground: "#1a1816",
            cssHeaderColor: "#ede9e3",
            cssSidebarBackground: "#1f1c1a",
            cssSidebarColor: "#9a938b",
            cssSelectionBackground: "#352e28",
            cssSelectionColor: "#d4845f",
            "#e0a080",
            "#34d399",
            "#fbbf24",
            "#60a5fa",
            "#f87171",
            "#a78bfa");

        // Only GoogleFontName is set. The code stack starts with platform monospace fonts, so no
        // code webfont is named for loading.
        return new ThemeDefinition(
            name: "clay",
            light: light,
            dark: dark,
            fontFamily: "Inter, -apple-system, BlinkMacSystemFont, 'Segoe UI', Roboto, sans-serif",
            codeFontFamily: "'SF Mono', SFMono-Regular, Consolas, " +
                            "'Liberation Mono', Menlo, monospace",
            fontSizeBase: "0.9375rem",  // Claude body — comfortable transcript rhythm
            lineHeight: "1.7",
            contentMaxWidth: "50rem",   // medium-tight column for tutorial prose
            sidebarWidth: "16rem",
            borderRadius: "0.5rem",     // pillowy 8 px
            shadowSm: "0 1px 2px rgba(0, 0, 0, 0.04)",
            shadowMd: "0 4px 8px rgba(0, 0, 0, 0.06)")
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
        // cssBorder and cssSurfaceActive share the same value (#ebeae5), so a change to one does
        // not change the other, and the two should be kept in step by hand.
        var light = new ThemeColorSet(
            cssBlue: "#287b71",          // QualeTro teal — CTAs, brand, primary accents
            cssBlueContrast: "#ffffff",  // white button text on the accent (AA)
            cssNeutral: "#1d8c7d",       // light teal for support states (AA)
            cssNeutralContrast: "#ffffff",
            cssBackground: "#f2f1ee",    // warm stone gallery
            cssSurface: "#fbfbf9",       // near-white wiki card
            cssSurfaceActive: "#ebeae5", // subtle warm border / active
            cssText: "#0f1729",          // deep corporate ink
            cssTextMuted: "#6b7280",     // cool grey nav / meta
            cssBorder: "#ebeae5",        // wiki card border
            cssCodeBackground: "#fbfbf9", // code inset on near-white
            cssCodeText: "#0f1729",
            cssHeaderBackground: "#f2f1ee",
            cssHeaderColor: "#0f1729",
            cssSidebarBackground: "#fbfbf9",
            cssSidebarColor: "#4a5160",  // slightly stronger than muted nav grey
            cssSelectionBackground: "#e3ede9", // soft teal wash
            cssSelectionColor: "#287b71",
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
            cssBlue: "#75c7bf",                // bright teal — AA on #090d15
            cssBlueContrast: "#071218",        // deep navy for legible text on the bright teal button
            cssNeutral: "#4ed0bf",             // brighter teal counterpoint
            cssNeutralContrast: "#071218",
            cssBackground: "#090d15",          // hex QualeTro canvas
            cssSurface: "#111622",             // hex QualeTro section
            cssSurfaceActive: "#1d2434",       // hover bump on the navy surface
            cssText: "#f0f2f4",                // hex QualeTro light-text
            cssTextMuted: "#a2a8b4",           // muted slate for nav / meta — won't compete with body
            cssBorder: "#212736",              // soft navy-slate card divide
            cssCodeBackground: "#111622",      // code-on-navy section
            cssCodeText: "#f0f2f4",
            cssHeaderBackground: "#090d15",    // solid navy header
            cssHeaderColor: "#f0f2f4",
            cssSidebarBackground: "#111622",
            cssSidebarColor: "#a2a8b4",
            cssSelectionBackground: "#1a2a3a", // muted navy with teal hint
            cssSelectionColor: "#75c7bf",
            "#9bd9d2",
            "#34d399",
            "#fbbf24",
            "#60a5fa",
            "#f87171",
            "#a78bfa");

        // Neither Google font property is set, so this theme names no webfont and relies entirely
        // on the platform stacks.
        return new ThemeDefinition(
            name: "qualetro",
            light: light,
            dark: dark,
            // No webfont — platform-native render, also in offline / locked-down
            // corporate environments.
            fontFamily: "-apple-system, BlinkMacSystemFont, 'Segoe UI', Roboto, 'Helvetica Neue', Arial, sans-serif",
            codeFontFamily: "'SF Mono', SFMono-Regular, Consolas, 'Liberation Mono', Menlo, monospace",
            fontSizeBase: "1rem",        // 16 px — wiki hero / body standard
            lineHeight: "1.75",          // generous reading rhythm
            contentMaxWidth: "52rem",    // medium-wide column with navy brand frame
            sidebarWidth: "16rem",
            borderRadius: "0.5rem",      // 8 px — mirrors QualeTro wiki's 8 px input radius
            shadowSm: "0 1px 2px 0 rgba(15, 21, 36, 0.05)",  // navy-tinted, QualeTro signature
            shadowMd: "0 4px 6px -1px rgba(15, 21, 36, 0.1), 0 2px 4px -2px rgba(15, 21, 36, 0.1)")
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
        // The sixth light colour (#92400e) repeats cssNeutral, so the two move separately if
        // either one is edited.
        var light = new ThemeColorSet(
            cssBlue: "#b45309",          // gilded amber — primary accent + buttons
            cssBlueContrast: "#ffffff",  // white button text on the accent (AA on the amber)
            cssNeutral: "#92400e",       // deeper amber-brown support tone (AA)
            cssNeutralContrast: "#ffffff",
            cssBackground: "#fdfcfa",    // warm ivory paper
            cssSurface: "#f8f5f0",       // soft cream cards
            cssSurfaceActive: "#f1ece4",
            cssText: "#292524",          // espresso ink
            cssTextMuted: "#78716c",     // warm taupe
            cssBorder: "#e7e0d8",        // hairline warm border
            cssCodeBackground: "#f5f1ea",
            cssCodeText: "#44403c",
            cssHeaderBackground: "#fdfcfa",
            cssHeaderColor: "#292524",
            cssSidebarBackground: "#fdfcfa",
            cssSidebarColor: "#57534e",
            cssSelectionBackground: "#f6ead9",
            cssSelectionColor: "#b45309",
            "#92400e",
            "#10b981",
            "#f59e0b",
            "#3b82f6",
            "#ef4444",
            "#8b5cf6");

        // Dark: warm espresso surfaces with a brightened gilded accent (#fbbf24
        // clears AA against the dark ground). Mirrors the parchment warmth inverted.
        var dark = new ThemeColorSet(
            cssBlue: "#fbbf24",             // bright gilded amber — AA on #1c1917
            cssBlueContrast: "#292524",     // espresso for legible text on amber
            cssNeutral: "#d6a256",
            cssNeutralContrast: "#1c1917",
            cssBackground: "#1c1917",
            cssSurface: "#292524",
            cssSurfaceActive: "#37322e",
            cssText: "#f5f1ea",
            cssTextMuted: "#a8a29e",
            cssBorder: "#37322e",
            cssCodeBackground: "#252220",
            cssCodeText: "#e7e0d8",
            cssHeaderBackground: "#1c1917",
            cssHeaderColor: "#f5f1ea",
            cssSidebarBackground: "#1c1917",
            cssSidebarColor: "#a8a29e",
            cssSelectionBackground: "#3a2f1e",
            cssSelectionColor: "#fbbf24",
            "#fcd34d",
            "#34d399",
            "#fbbf24",
            "#60a5fa",
            "#f87171",
            "#a78bfa");

        // The radius of 0.625rem is 10px at a 16px root, between the 8px and 12px themes. No
        // Google font is named.
        return new ThemeDefinition(
            name: "maple",
            light: light,
            dark: dark,
            fontFamily: "-apple-system, BlinkMacSystemFont, 'Segoe UI', Roboto, 'Helvetica Neue', Arial, sans-serif",
            codeFontFamily: "'SF Mono', SFMono-Regular, Consolas, 'Liberation Mono', Menlo, monospace",
            fontSizeBase: "1rem",
            lineHeight: "1.75",
            contentMaxWidth: "50rem",
            sidebarWidth: "16rem",
            borderRadius: "0.625rem",    // a touch softer than Qualetro — warmer, friendlier
            shadowSm: "0 1px 2px rgba(41, 37, 36, 0.05)",
            shadowMd: "0 4px 10px rgba(41, 37, 36, 0.08)")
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
        // cssBlueContrast has to flip with it in each mode.
        var light = new ThemeColorSet(
            cssBlue: "#171717",          // near-black "accent" — the CTA is ink
            cssBlueContrast: "#ffffff",  // white button text on the ink (AA)
            cssNeutral: "#525252",       // grey support tone
            cssNeutralContrast: "#ffffff",
            cssBackground: "#ffffff",    // pure white
            cssSurface: "#fafafa",       // barely-there grey surface
            cssSurfaceActive: "#f5f5f5",
            cssText: "#0a0a0a",          // deep ink
            cssTextMuted: "#737373",     // mid grey
            cssBorder: "#e5e5e5",        // hairline grey
            cssCodeBackground: "#f5f5f5",
            cssCodeText: "#262626",
            cssHeaderBackground: "#ffffff",
            cssHeaderColor: "#0a0a0a",
            cssSidebarBackground: "#ffffff",
            cssSidebarColor: "#525252",
            cssSelectionBackground: "#f5f5f5",
            cssSelectionColor: "#171717",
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
            cssBlue: "#fafafa",               // near-white accent for chrome & buttons
            cssBlueContrast: "#0a0a0a",       // ink for legible text on near-white
            cssNeutral: "#a3a3a3",
            cssNeutralContrast: "#0a0a0a",
            cssBackground: "#0a0a0a",
            cssSurface: "#171717",
            cssSurfaceActive: "#262626",
            cssText: "#fafafa",
            cssTextMuted: "#a3a3a3",
            cssBorder: "#262626",
            cssCodeBackground: "#171717",
            cssCodeText: "#e5e5e5",
            cssHeaderBackground: "#0a0a0a",
            cssHeaderColor: "#fafafa",
            cssSidebarBackground: "#0a0a0a",
            cssSidebarColor: "#a3a3a3",
            cssSelectionBackground: "#1f1f1f",
            cssSelectionColor: "#fafafa",
            "#d4d4d4",
            "#34d399",
            "#fbbf24",
            "#60a5fa",
            "#f87171",
            "#a78bfa");

        // The base size of 0.9375rem is 15px at a 16px root. Only Inter is named for loading, and
        // code uses platform monospace fonts.
        return new ThemeDefinition(
            name: "mono",
            light: light,
            dark: dark,
            fontFamily: "Inter, -apple-system, BlinkMacSystemFont, 'Segoe UI', Roboto, sans-serif",
            codeFontFamily: "'SF Mono', SFMono-Regular, Consolas, 'Liberation Mono', Menlo, monospace",
            fontSizeBase: "0.9375rem",
            lineHeight: "1.75",
            contentMaxWidth: "48rem",
            sidebarWidth: "15rem",
            borderRadius: "0.5rem",
            shadowSm: "0 1px 2px rgba(0, 0, 0, 0.04)",
            shadowMd: "0 4px 10px rgba(0, 0, 0, 0.06)")
        {
            HeaderStyle = "glass",
            SidebarStyle = "clean",
            CodeBlockStyle = "bordered",
            GoogleFontName = "Inter"
        };
    }
}
