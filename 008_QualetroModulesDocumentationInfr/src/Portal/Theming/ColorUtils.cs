namespace Qualetro.Modules.Documentation.Infrastructure.Portal.Theming;

/// <summary>
/// Color manipulation utilities for theme default generation.
/// </summary>
public static class ColorUtils
{
    /// <summary>
    /// Parse a hex color string (#RRGGBB or #RGB) into RGB components.
    /// </summary>
    public static (int R, int G, int B) ParseHex(string hex)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(hex);

        // Strip leading #
        var value = hex.TrimStart('#');

        // Expand shorthand #RGB to #RRGGBB
        if (value.Length == 3)
        {
            // Example: "abc" becomes "aabbcc".
            value = $"{value[0]}{value[0]}{value[1]}{value[1]}{value[2]}{value[2]}";
        }

        if (value.Length != 6)
        {
            throw new ArgumentException($"Invalid hex color: '{hex}'. Expected 3 or 6 hex characters.", nameof(hex));
        }

        // Non-hex characters make Convert throw FormatException, not ArgumentException.
        var r = Convert.ToInt32(value[..2], 16);
        var g = Convert.ToInt32(value[2..4], 16);
        var b = Convert.ToInt32(value[4..6], 16);

        return (r, g, b);
    }

    /// <summary>
    /// Convert RGB components to a lowercase #RRGGBB hex string.
    /// </summary>
    public static string ToHex(int r, int g, int b)
    {
        // Clamping guards against out-of-range results when Lighten or Darken get amounts outside
        // 0–1.
        r = Math.Clamp(r, 0, 255);
        g = Math.Clamp(g, 0, 255);
        b = Math.Clamp(b, 0, 255);

        return $"#{r:x2}{g:x2}{b:x2}";
    }

    /// <summary>
    /// Calculate relative luminance using WCAG 2.x formula.
    /// Returns a value between 0 (darkest) and 1 (lightest).
    /// </summary>
    public static double GetRelativeLuminance(int r, int g, int b)
    {
        var rLin = Linearize(r / 255.0);
        var gLin = Linearize(g / 255.0);
        var bLin = Linearize(b / 255.0);

        return (0.2126 * rLin) + (0.7152 * gLin) + (0.0722 * bLin);
    }

    /// <summary>
    /// Return &quot;#ffffff&quot; or &quot;#1a1a1a&quot; depending on contrast with the given background hex.
    /// Threshold: luminance &gt; 0.179 → #1a1a1a, otherwise #ffffff.
    /// </summary>
    public static string GetContrastForeground(string hexBg)
    {
        var (r, g, b) = ParseHex(hexBg);
        var luminance = GetRelativeLuminance(r, g, b);

        // 0.179 is about where contrast against black and white is equal; mid grey #808080
        // (luminance ~0.216) gets #1a1a1a.
        return luminance > 0.179 ? "#1a1a1a" : "#ffffff";
    }

    /// <summary>
    /// Lighten a color by mixing it with white at the given amount (0.0–1.0).
    /// Returns a hex string.
    /// </summary>
    public static string Lighten(string hex, double amount)
    {
        var (r, g, b) = ParseHex(hex);

        // Truncates toward zero; example: r=100, amount 0.5 gives 177, not 178.
        r = (int)(r + ((255 - r) * amount));
        g = (int)(g + ((255 - g) * amount));
        b = (int)(b + ((255 - b) * amount));

        return ToHex(r, g, b);
    }

    /// <summary>
    /// Darken a color by mixing it with black at the given amount (0.0–1.0).
    /// Returns a hex string.
    /// </summary>
    public static string Darken(string hex, double amount)
    {
        var (r, g, b) = ParseHex(hex);

        // Example: 200 at amount 0.25 gives 150; an amount above 1 gives negatives, which ToHex
        // clamps to 0.
        r = (int)(r * (1.0 - amount));
        g = (int)(g * (1.0 - amount));
        b = (int)(b * (1.0 - amount));

        return ToHex(r, g, b);
    }

    /// <summary>
    /// sRGB linearization per WCAG 2.x relative luminance spec.
    /// </summary>
    private static double Linearize(double channel)
    {
        return channel <= 0.04045
            ? channel / 12.92
            : Math.Pow((channel + 0.055) / 1.055, 2.4);
    }
}
