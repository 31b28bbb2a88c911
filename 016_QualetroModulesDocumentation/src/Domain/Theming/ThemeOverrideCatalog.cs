using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Qualetro.Modules.Documentation.Domain.Theming;

/// <summary>
/// The catalog of per-surface theme overrides that the visual theme editor may set.
/// The stored JSON is <c>{ "surface": { "property": { "light": "…", "dark": "…" } } }</c>; a plain
/// string value stands for the light (or only) value. Only surfaces and properties listed here are
/// kept, and every value is checked against its property's kind, since the portal CSS writer emits
/// values exactly as given.
/// </summary>
public static partial class ThemeOverrideCatalog
{
    /// <summary>The value a property accepts.</summary>
    public enum OverrideKind
    {
        Color,
        Length,
        Percent,
        FontFamily,
    }

    /// <summary>
    /// One overridable property. Token is the CSS custom property it sets; Selectors with
    /// CssProperty style component selectors directly. ModeAware properties keep separate light
    /// and dark values.
    /// </summary>
    public sealed record OverrideProperty(
        string Key,
        OverrideKind Kind,
        bool ModeAware,
        string? Token = null,
        IReadOnlyList<string>? Selectors = null,
        string? CssProperty = null);

    /// <summary>One editor surface (header, sidebar, …) and its properties, in output order.</summary>
    public sealed record Surface(string Key, IReadOnlyList<OverrideProperty> Properties);

    /// <summary>A parsed override; a null side is left unset.</summary>
    public sealed record OverrideValue(string? Light, string? Dark);

    /// <summary>
    /// Colors keep separate light and dark values; lengths, percents and fonts take one value.
    /// </summary>
    private static OverrideProperty Color(string key, string token) => new(key, OverrideKind.Color, true, token);
    private static OverrideProperty Length(string key, string token) => new(key, OverrideKind.Length, false, token);
    private static OverrideProperty Percent(string key, string token) => new(key, OverrideKind.Percent, false, token);
    private static OverrideProperty Font(string key, string token) => new(key, OverrideKind.FontFamily, false, token);
    /// <summary>
    /// Sets no token: the value is written as cssProperty on each selector.
    /// </summary>
    private static OverrideProperty SelectorColor(string key, string cssProperty, params string[] selectors) =>
        new(key, OverrideKind.Color, true, null, selectors, cssProperty);

    /// <summary>Surfaces in the order their overrides are written.</summary>
    public static IReadOnlyList<Surface> Surfaces { get; } =
    [
        new("typography",
        [
            Font("fontFamily", "--rb-font-family"),
            Font("headingFontFamily", "--rb-heading-font-family"),
            Font("codeFontFamily", "--rb-code-font-family"),
        ]),
        new("page",
        [
            Length("contentMaxWidth", "--rb-content-max-width"),
            Length("borderRadius", "--rb-border-radius"),
            Color("background", "--rb-background"),
            Color("surface", "--rb-surface"),
            Color("text", "--rb-text"),
            Color("textMuted", "--rb-text-muted"),
            Color("border", "--rb-border"),
            Color("link", "--rb-link"),
            Color("linkHover", "--rb-link-hover"),
            Color("primary", "--rb-primary"),
            Color("eyebrow", "--rb-eyebrow-color"),
        ]),
        new("header",
        [
            Color("background", "--rb-header-bg"),
            Color("text", "--rb-header-text"),
            Percent("opacity", "--rb-header-opacity"),
            Length("marginX", "--rb-header-margin-x"),
            Length("paddingX", "--rb-header-pad-x"),
            Length("radius", "--rb-header-radius"),
            Length("borderWidth", "--rb-header-border-width"),
            Color("borderColor", "--rb-header-border-color"),
            Color("dividerColor", "--rb-header-divider-color"),
            Color("shadowColor", "--rb-header-shadow-color"),
            Percent("shadowOpacity", "--rb-header-shadow-opacity"),
            Color("tabText", "--rb-header-tab-text"),
            Color("tabHoverBackground", "--rb-header-tab-hover-bg"),
            Color("tabHoverText", "--rb-header-tab-hover-text"),
            Color("tabActiveBackground", "--rb-header-tab-active-bg"),
            Color("tabActiveText", "--rb-header-tab-active-text"),
            Color("searchBackground", "--rb-header-search-bg"),
            Color("searchBorder", "--rb-header-search-border"),
            Color("searchText", "--rb-header-search-text"),
        ]),
        new("sidebar",
        [
            Color("background", "--rb-sidebar-bg"),
            Color("text", "--rb-sidebar-text"),
            Color("title", "--rb-sidebar-title"),
            Color("muted", "--rb-sidebar-muted"),
            Color("hoverBackground", "--rb-sidebar-hover-bg"),
            Color("hoverText", "--rb-sidebar-hover-text"),
            Color("activeBackground", "--rb-sidebar-active-bg"),
            Color("activeText", "--rb-sidebar-active-text"),
            Color("activeIndicator", "--rb-sidebar-active-indicator"),
            Color("scrollSpy", "--rb-sidebar-spy"),
            Length("margin", "--rb-sidebar-margin"),
            Length("padding", "--rb-sidebar-padding"),
            Length("radius", "--rb-sidebar-radius"),
            Length("borderWidth", "--rb-sidebar-border-width"),
            Color("borderColor", "--rb-sidebar-border-color"),
            Color("shadowColor", "--rb-sidebar-shadow-color"),
            Percent("shadowOpacity", "--rb-sidebar-shadow-opacity"),
        ]),
        new("buttons",
        [
            Color("background", "--rb-btn-bg"),
            Color("border", "--rb-btn-border"),
            Color("text", "--rb-btn-text"),
            Color("hoverBackground", "--rb-btn-hover-bg"),
            Color("hoverBorder", "--rb-btn-hover-border"),
            Color("hoverText", "--rb-btn-hover-text"),
        ]),
        new("code",
        [
            Color("blockBackground", "--rb-code-block-bg"),
            Color("blockText", "--rb-code-block-text"),
            Color("blockBorder", "--rb-code-block-border"),
            Color("inlineBackground", "--rb-code-bg"),
            Color("inlineText", "--rb-code-text"),
        ]),
        new("callouts",
        [
            SelectorColor("background", "background-color", ".docs-callout", "div[data-callout]"),
            SelectorColor("borderColor", "border-color", ".docs-callout", "div[data-callout]"),
        ]),
        new("tables",
        [
            SelectorColor("headerBackground", "background-color", ".docs-content table th"),
            SelectorColor("borderColor", "border-color", ".docs-content table th", ".docs-content table td"),
        ]),
    ];

    /// <summary>
    /// Anchored to the whole value: hex of 3, 4, 6 or 8 digits, an rgb/rgba/hsl/hsla call limited
    /// to digits, separators and the letters of "deg", or a keyword of 3 to 30 letters. No
    /// semicolon, brace or quote can pass into the CSS.
    /// </summary>
    [GeneratedRegex(@"^(#[0-9a-fA-F]{3,4}|#[0-9a-fA-F]{6}|#[0-9a-fA-F]{8}|(rgb|rgba|hsl|hsla)\(\s*[0-9.%,\s/deg-]+\)|[a-zA-Z]{3,30})$")]
    private static partial Regex ColorPattern();

    /// <summary>
    /// Either "0", or up to four integer digits with up to three decimals and a px, rem, em or %
    /// unit, e.g. "1200px" or "1.5rem". Negative values and unitless numbers other than 0 fail.
    /// </summary>
    [GeneratedRegex(@"^(0|\d{1,4}(\.\d{1,3})?(px|rem|em|%))$")]
    private static partial Regex LengthPattern();

    /// <summary>
    /// Up to three integer digits, two decimals and a % sign. "150%" passes here and is rejected by
    /// the 100 bound in ReadValue.
    /// </summary>
    [GeneratedRegex(@"^\d{1,3}(\.\d{1,2})?%$")]
    private static partial Regex PercentPattern();

    /// <summary>
    /// 1 to 200 letters, digits, spaces, commas, quotes, underscores and hyphens, e.g. "'My Font',
    /// sans-serif".
    /// </summary>
    [GeneratedRegex(@"^[a-zA-Z0-9 ,'""_-]{1,200}$")]
    private static partial Regex FontFamilyPattern();

    /// <summary>
    /// Parses stored override JSON into surface → property → value, keeping only catalog entries
    /// with valid values. Blank or malformed JSON gives null.
    /// </summary>
    public static Dictionary<string, Dictionary<string, OverrideValue>>? Parse(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;

        JsonObject? root;
        try
        {
            // A JSON array or scalar root, or the literal null, gives null rather than an empty
            // result.
            root = JsonNode.Parse(json) as JsonObject;
        }
        catch (JsonException)
        {
            return null;
        }
        if (root == null) return null;

        var result = new Dictionary<string, Dictionary<string, OverrideValue>>(StringComparer.Ordinal);
        // Walking the catalog rather than the JSON drops unknown surfaces and properties, and
        // names match case-sensitively.
        foreach (var surface in Surfaces)
        {
            if (root[surface.Key] is not JsonObject surfaceNode) continue;

            var props = new Dictionary<string, OverrideValue>(StringComparer.Ordinal);
            foreach (var prop in surface.Properties)
            {
                var node = surfaceNode[prop.Key];
                string? light;
                string? dark = null;
                // In the object form, a missing or invalid "light" leaves only the dark side, and
                // only for mode-aware properties.
                if (node is JsonObject pair)
                {
                    light = ReadValue(pair["light"], prop.Kind);
                    // Only a mode-aware property keeps a separate dark value.
                    if (prop.ModeAware)
                        dark = ReadValue(pair["dark"], prop.Kind);
                }
                else
                {
                    // A plain string is the light value; an array or a number gives null.
                    light = ReadValue(node, prop.Kind);
                }

                // A property with no valid side is dropped, and so is a surface left with no
                // properties.
                if (light != null || dark != null)
                    props[prop.Key] = new OverrideValue(light, dark);
            }

            if (props.Count > 0)
                result[surface.Key] = props;
        }

        // Valid JSON with nothing kept gives an empty dictionary, not null.
        return result;
    }

    /// <summary>
    /// Returns the canonical JSON of the valid overrides in <paramref name="json"/>, or null when
    /// none remain.
    /// </summary>
    public static string? Sanitize(string? json)
    {
        // Null from Parse and an empty result both give null, so blank storage means no overrides.
        var parsed = Parse(json);
        if (parsed == null || parsed.Count == 0) return null;

        var root = new JsonObject();
        foreach (var (surfaceKey, props) in parsed)
        {
            var surfaceNode = new JsonObject();
            foreach (var (propKey, value) in props)
            {
                // Output is always the object form: {"page":{"text":"#333"}} is written as
                // {"page":{"text":{"light":"#333"}}}.
                var pair = new JsonObject();
                if (value.Light != null) pair["light"] = value.Light;
                if (value.Dark != null) pair["dark"] = value.Dark;
                surfaceNode[propKey] = pair;
            }
            root[surfaceKey] = surfaceNode;
        }

        return root.ToJsonString();
    }

    private static string? ReadValue(JsonNode? node, OverrideKind kind)
    {
        // Only JSON strings count: the number 0 is rejected where the string "0" passes.
        if (node is not JsonValue jsonValue || !jsonValue.TryGetValue<string>(out var raw))
            return null;

        // The trimmed value is what is validated and stored.
        var value = raw.Trim();
        if (value.Length == 0) return null;

        var valid = kind switch
        {
            OverrideKind.Color => ColorPattern().IsMatch(value),
            OverrideKind.Length => LengthPattern().IsMatch(value),
            OverrideKind.Percent => PercentPattern().IsMatch(value)
                                    && double.Parse(value.TrimEnd('%'), System.Globalization.CultureInfo.InvariantCulture) <= 100,
            OverrideKind.FontFamily => FontFamilyPattern().IsMatch(value),
            _ => false,
        };
        return valid ? value : null;
    }
}
