using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Qualetro.Shared.Text;

public static partial class SlugGenerator
{
    /// <summary>
    /// Generates a URL-safe slug from a name, with fallback to the provided string if empty.
    /// Best-effort transliterates German umlauts (ä/ö/ü/ß → ae/oe/ue/ss), strips other
    /// diacritics, then lowercases and removes non-alphanumeric characters.
    /// All-CJK or otherwise un-transliterable inputs still fall back to the caller's value.
    /// </summary>
    public static string Generate(string name, string fallback)
    {
        // Lowercasing runs before transliteration so only the lowercase umlauts need cases; "Ä"
        // becomes "ä" first and then "ae".
        string slug = name.ToLowerInvariant();
        slug = Transliterate(slug);
        slug = slug.Replace(' ', '-').Replace('_', '-');
        // Only ASCII letters, digits and hyphens survive, so any non-Latin script left after
        // transliteration is dropped here.
        slug = SlugRegex().Replace(slug, string.Empty);
        // Collapsing runs matters because removed characters can leave adjacent hyphens, e.g. "a -
        // b" becomes "a---b" and then "a-b".
        slug = ConsecutiveHyphensRegex().Replace(slug, "-");
        slug = slug.Trim('-');

        // An input made only of symbols or non-Latin script ends up empty here; the fallback is
        // returned as given, without slugifying it.
        if (string.IsNullOrEmpty(slug))
        {
            slug = fallback;
        }
        
        return slug;
    }
    
    /// <summary>
    /// Generates a slug without script transliteration, for callers that need the exact
    /// slugification path without diacritic folding.
    /// </summary>
    public static string GenerateLegacy(string name, string fallback)
    {
        string slug = name.ToLowerInvariant();
        slug = slug.Replace(' ', '-').Replace('_', '-');
        slug = SlugRegex().Replace(slug, string.Empty);
        slug = ConsecutiveHyphensRegex().Replace(slug, "-");
        slug = slug.Trim('-');

        // Without transliteration, "café" loses the "é" outright and yields "caf", where Generate
        // yields "cafe".
        return string.IsNullOrEmpty(slug) ? fallback : slug;
    }

    /// <summary>
    /// Converts German umlauts and Latin diacritics to ASCII equivalents, then drops any
    /// non-spacing combining marks left over after NFD decomposition. E.g. "café" -> "cafe",
    /// "köln" -> "koeln", "straße" -> "strasse". Non-Latin scripts pass through unchanged
    /// and are removed by the downstream non-alphanumeric filter.
    /// </summary>
    private static string Transliterate(string lowercased)
    {
        // Expand German umlauts/eszett before stripping combining marks.
        StringBuilder umlautsExpanded = new StringBuilder(lowercased.Length);
        // Umlauts are expanded before NFD, because decomposing "ä" would give "a" plus a mark and
        // lose the "e".
        foreach (char c in lowercased)
        {
            switch (c)
            {
                case 'ä': umlautsExpanded.Append("ae"); break;
                case 'ö': umlautsExpanded.Append("oe"); break;
                case 'ü': umlautsExpanded.Append("ue"); break;
                case 'ß': umlautsExpanded.Append("ss"); break;
                default: umlautsExpanded.Append(c); break;
            }
        }

        // NFD splits "é" into "e" + U+0301 (combining acute); dropping the combining
        // marks leaves the bare base letter, which is the standard ASCII fold.
        string decomposed = umlautsExpanded.ToString().Normalize(NormalizationForm.FormD);
        StringBuilder sb = new StringBuilder(decomposed.Length);
        foreach (char c in decomposed)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
            {
                sb.Append(c);
            }
        }
        // Recomposing to NFC is needed because precomposed characters with no base letter of their
        // own survive the mark stripping only in decomposed form.
        return sb.ToString().Normalize(NormalizationForm.FormC);
    }

    [GeneratedRegex("[^a-z0-9-]")]
    private static partial Regex SlugRegex();

    [GeneratedRegex("-+")]
    private static partial Regex ConsecutiveHyphensRegex();
}
