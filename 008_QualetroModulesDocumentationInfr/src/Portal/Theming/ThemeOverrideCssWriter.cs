using System.Text;
using Qualetro.Modules.Documentation.Domain.Theming;

namespace Qualetro.Modules.Documentation.Infrastructure.Portal.Theming;

/// <summary>
/// Emits the customer's per-surface theme overrides (set with the visual theme
/// editor) as a single trailing CSS block.
///
/// Emitted LAST so its equal-specificity <c>:root</c> / mode-selector rules win
/// the cascade over the base theme blocks.
///
/// Output shape, in order:
/// <list type="bullet">
///   <item>Unscoped tokens (family + page) → one override on
///   <c>:root</c>; those families aren't mode-flippable, so light/dark share one
///   value.</item>
///   <item>Mode-aware tokens (surface colors) → light override on
///   <c>html[data-theme-mode="light"]</c> and, inside
///   <c>@media not all and (prefers-color-scheme: dark)</c>, on
///   <c>html:not([data-theme-mode="dark"])</c>; dark override on
///   <c>html[data-theme-mode="dark"]</c> and, inside
///   <c>@media (prefers-color-scheme: dark)</c>, on
///   <c>html:not([data-theme-mode])</c>.</item>
///   <item>Component-selector overrides (callouts, tables) → the same contexts,
///   targeting the component's own selectors.</item>
/// </list>
/// </summary>
public static class ThemeOverrideCssWriter
{
    /// <summary>
    /// The manual selectors match only when the page sets data-theme-mode explicitly to "light" or
    /// "dark".
    /// </summary>
    private const string LightManual = "html[data-theme-mode=\"light\"]";
    /// <summary>
    /// This applies only inside LightAutoMedia, so it covers a system light preference unless the
    /// page has been forced dark.
    /// </summary>
    private const string LightAuto = "html:not([data-theme-mode=\"dark\"])";
    /// <summary>
    /// This is the negated dark query, so it also matches browsers that report no colour-scheme
    /// preference.
    /// </summary>
    private const string LightAutoMedia = "@media not all and (prefers-color-scheme: dark)";

    private const string DarkManual = "html[data-theme-mode=\"dark\"]";
    /// <summary>
    /// "Auto dark" applies only when no mode attribute is present. An explicit "light" keeps the
    /// light values even under a system dark preference.
    /// </summary>
    private const string DarkAuto = "html:not([data-theme-mode])";
    private const string DarkAutoMedia = "@media (prefers-color-scheme: dark)";

    /// <summary>
    /// Append the override block to a stylesheet being built. <paramref name="themeOverridesJson"/> is ignored
    /// if it yields no overrides.
    /// </summary>
    /// <param name="enableDarkMode">
    /// When false the dark override blocks are omitted — matches the
    /// portal's "Enable Dark Mode" flag: sites without dark mode
    /// shouldn't ship dead CSS, while stored dark values are kept
    /// (the admin can re-enable later).
    /// </param>
    public static void Append(StringBuilder sb, string? themeOverridesJson, bool enableDarkMode = true)
    {
        // A null value, no overrides, or input that parses to an empty result all return before
        // anything is written, so the stylesheet is left unchanged.
        var parsed = ThemeOverrideCatalog.Parse(themeOverridesJson);
        if (parsed == null || parsed.Count == 0) return;

        // ── Bucket each override by surface role + scope ──
        // Root/page tokens: mode-independent (set once on :root).
        // Mode-aware tokens: per-mode (split into light / dark buckets).
        var rootEntries = new List<(ThemeOverrideCatalog.OverrideProperty Prop, string Value)>();
        // Each entry keeps its property descriptor so that WriteContext can later split it into
        // token declarations and selector rules.
        var tokenLightEntries = new List<(ThemeOverrideCatalog.OverrideProperty Prop, string Value)>();
        var tokenDarkEntries = new List<(ThemeOverrideCatalog.OverrideProperty Prop, string Value)>();

        // The loop walks the catalog's surfaces and properties rather than the parsed keys. Output
        // order therefore follows the catalog, and keys the catalog does not know are silently
        // dropped.
        foreach (var surface in ThemeOverrideCatalog.Surfaces)
        {
            if (!parsed.TryGetValue(surface.Key, out var props)) continue;

            foreach (var prop in surface.Properties)
            {
                if (!props.TryGetValue(prop.Key, out var value)) continue;

                // A mode-aware value can set light only, dark only, or both, and a null side is
                // skipped. Dark values are not collected at all when dark mode is off.
                if (prop.ModeAware)
                {
                    if (value.Light != null)
                        tokenLightEntries.Add((prop, value.Light));
                    if (enableDarkMode && value.Dark != null)
                        tokenDarkEntries.Add((prop, value.Dark));
                }
                else
                {
                    // A null value means "leave unset".
                    if (value.Light != null)
                        rootEntries.Add((prop, value.Light));
                }
            }
        }

        // If every value is null, or only dark values exist while dark mode is disabled, the
        // method returns before the banner comment, so no empty block is emitted.
        if (rootEntries.Count == 0 && tokenLightEntries.Count == 0
            && tokenDarkEntries.Count == 0)
        {
            return;
        }

        sb.AppendLine();
        sb.AppendLine("/* ══════════════════════════════════════════════════════════════");
        sb.AppendLine("   Theme Overrides (E154 — visual per-surface editor)");
        sb.AppendLine("   ══════════════════════════════════════════════════════════════ */");

        // ── 1. :root — unscoped tokens + mode-independent component selectors ──
        WriteContext(sb, rootEntries, null, ":root", "");

        // ── 2. Light tokens: manual + auto-light ──
        if (tokenLightEntries.Count > 0)
        {
            // The manual rule is written before the media-wrapped auto rule. Both have equal
            // weight here only if their selectors match equal specificity, and this whole block
            // must come after the base theme CSS to win.
            WriteContext(sb, tokenLightEntries, LightManual, LightManual, "");
            sb.AppendLine(LightAutoMedia + " {");
            WriteContext(sb, tokenLightEntries, LightAuto, LightAuto, "  ");
            sb.AppendLine("}");
        }

        // ── 3. Dark tokens: manual + auto-dark ─────────────────────────────
        // Dark mode (and thus any dark override emission) is suppressed when
        // the caller passes enableDarkMode=false.
        if (enableDarkMode && tokenDarkEntries.Count > 0)
        {
            // Because DarkAuto requires the attribute to be absent, a page set manually to light
            // mode is never hit by these dark values.
            WriteContext(sb, tokenDarkEntries, DarkManual, DarkManual, "");
            sb.AppendLine(DarkAutoMedia + " {");
            WriteContext(sb, tokenDarkEntries, DarkAuto, DarkAuto, "  ");
            sb.AppendLine("}");
        }
    }

    /// <summary>
    /// With a null scopePrefix, component selectors are written as they are given. Otherwise each
    /// selector is prefixed with the mode selector as a descendant, so html[data-theme-mode="dark"]
    /// .x becomes the scoped rule.
    /// </summary>
    private static void WriteContext(
        StringBuilder sb,
        List<(ThemeOverrideCatalog.OverrideProperty Prop, string Value)> entries,
        string? scopePrefix,
        string tokenSelector,
        string indent)
    {
        // A property that has both a Token and Selectors is emitted both ways. A property with
        // neither is dropped without any output.
        var tokenDecls = entries.Where(e => e.Prop.Token != null).ToList();
        var selectorDecls = entries.Where(e => e.Prop.Selectors != null).ToList();

        // Token entries → single rule on the wrapped selector
        if (tokenDecls.Count > 0)
        {
            sb.AppendLine($"{indent}{tokenSelector} {{");
            foreach (var (prop, value) in tokenDecls)
            {
                sb.AppendLine($"{indent}  {prop.Token}: {value};");
            }
            sb.AppendLine($"{indent}}}");
        }

        // Selector entries → one rule per property, each selector prefixed with the scope
        foreach (var (prop, value) in selectorDecls)
        {
            var selectors = prop.Selectors!
                .Select(s => scopePrefix == null ? s : $"{scopePrefix} {s}");
            // One rule is written per property, with its selectors joined by commas. For example,
            // [".a", ".b"] with scope S gives "S .a, S .b { prop: value; }". Values are written
            // into the CSS exactly as given.
            sb.AppendLine($"{indent}{string.Join(", ", selectors)} {{ {prop.CssProperty}: {value}; }}");
        }
    }
}
