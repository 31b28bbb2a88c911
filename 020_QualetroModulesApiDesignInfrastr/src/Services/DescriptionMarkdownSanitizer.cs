/*
 * Rewrites editor HTML components inside markdown descriptions into plain markdown.
 * SanitizeOpenApiJson parses the JSON, and SanitizeNode walks every object and array, passing each
 * string-valued "description" to SanitizeMarkdown before the tree is reserialised.
 * SanitizeMarkdown copies text verbatim until a "<div data-" marker, cuts out that balanced div
 * with ExtractBalancedDiv and hands it to ConvertComponentBlock. That method yields a callout
 * blockquote, bold tab titles with their content, or just the flattened inner HTML.
 * HtmlToPlainMarkdown performs the final tag-to-markdown replacement for every kind of block.
 * Every member is static and keeps no state.
 */
using System.Net;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Services;

/// <summary>
/// Converts the rich-description HTML embedded as plain markdown in OpenAPI specs
/// (<c>&lt;div data-callout&gt;</c>, <c>&lt;div data-tab&gt;</c>) into plain markdown blockquotes and
/// headings, so non-portal consumers of the spec do not see the editor's raw HTML components.
/// Everything else in a description is left untouched.
/// </summary>
public static partial class DescriptionMarkdownSanitizer
{
    /// <summary>
    /// Compared ordinally and case-sensitively, so only a lower-case "&lt;div data-" starts a
    /// component block.
    /// </summary>
    private const string ComponentMarker = "<div data-";

    /// <summary>
    /// Anchored to the block start and captures the data-callout value, e.g. &lt;div class="x"
    /// data-callout="warning"&gt; yields type "warning".
    /// </summary>
    [GeneratedRegex("^<div\\s[^>]*data-callout=\"(?<type>[^\"]*)\"[^>]*>", RegexOptions.IgnoreCase)]
    private static partial Regex CalloutOpenTagRegex();

    [GeneratedRegex("^<div\\s[^>]*data-tab=\"(?<title>[^\"]*)\"[^>]*>", RegexOptions.IgnoreCase)]
    private static partial Regex TabTitleRegex();

    /// <summary>
    /// Closing tags of block elements become paragraph breaks; their opening tags are removed later
    /// by AnyTagRegex.
    /// </summary>
    [GeneratedRegex("</(p|h[1-6]|ul|ol|blockquote|pre|table|tr)>", RegexOptions.IgnoreCase)]
    private static partial Regex ParagraphBreakRegex();

    [GeneratedRegex("<br\\s*/?>", RegexOptions.IgnoreCase)]
    private static partial Regex LineBreakRegex();

    [GeneratedRegex("<li(\\s[^>]*)?>", RegexOptions.IgnoreCase)]
    private static partial Regex ListItemOpenRegex();

    [GeneratedRegex("</?code(\\s[^>]*)?>", RegexOptions.IgnoreCase)]
    private static partial Regex CodeTagRegex();

    [GeneratedRegex("</?(strong|b)(\\s[^>]*)?>", RegexOptions.IgnoreCase)]
    private static partial Regex BoldTagRegex();

    [GeneratedRegex("</?(em|i)(\\s[^>]*)?>", RegexOptions.IgnoreCase)]
    private static partial Regex ItalicTagRegex();

    /// <summary>
    /// Catch-all that deletes any tag left after the specific conversions, so it must run after
    /// them.
    /// </summary>
    [GeneratedRegex("<[^>]+>")]
    private static partial Regex AnyTagRegex();

    [GeneratedRegex(@"\n{3,}")]
    private static partial Regex ExcessBlankLinesRegex();

    /// <summary>
    /// Converts component HTML embedded in an OpenAPI document's <c>description</c> fields to plain markdown.
    /// Returns the input unchanged (same reference) when there is nothing to convert.
    /// </summary>
    public static string SanitizeOpenApiJson(string openApiJson)
    {
        // The cheap substring check skips parsing and reserialising documents without components,
        // which keeps their original formatting and escaping.
        if (string.IsNullOrEmpty(openApiJson) || !openApiJson.Contains(ComponentMarker))
        {
            return openApiJson;
        }

        var root = JsonNode.Parse(openApiJson);
        if (root == null)
        {
            return openApiJson;
        }

        SanitizeNode(root);

        // Relaxed escaping leaves characters such as <, >, & and non-ASCII text unescaped, so
        // converted descriptions stay readable; the output is compact rather than indented.
        return root.ToJsonString(new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
    }

    private static void SanitizeNode(JsonNode node)
    {
        if (node is JsonObject obj)
        {
            foreach (var property in obj.ToList()) // snapshot so values can be replaced in place
            {
                // Only string values of a "description" key are converted; a description holding
                // an object or array is recursed into like any other property.
                if (property.Key == "description"
                    && property.Value is JsonValue value
                    && value.TryGetValue<string>(out var text))
                {
                    obj[property.Key] = SanitizeMarkdown(text);
                }
                else if (property.Value != null)
                {
                    SanitizeNode(property.Value);
                }
            }
        }
        else if (node is JsonArray arr)
        {
            foreach (var child in arr)
            {
                if (child != null)
                {
                    SanitizeNode(child);
                }
            }
        }
    }

    /// <summary>
    /// Converts any component HTML embedded in a markdown string to plain markdown.
    /// Returns the input unchanged (same reference) when it contains no component blocks.
    /// </summary>
    public static string SanitizeMarkdown(string markdown)
    {
        if (string.IsNullOrEmpty(markdown) || !markdown.Contains(ComponentMarker))
        {
            return markdown;
        }

        var result = new StringBuilder(markdown.Length);
        var offset = 0;

        // Each pass copies the plain text before the next marker and replaces one whole block;
        // offset then jumps past the block, so components nested inside it are left to the
        // converters rather than this loop.
        while (offset < markdown.Length)
        {
            var start = markdown.IndexOf(ComponentMarker, offset, StringComparison.Ordinal);
            if (start < 0)
            {
                result.Append(markdown, offset, markdown.Length - offset);
                break;
            }

            result.Append(markdown, offset, start - offset);

            var block = ExtractBalancedDiv(markdown, start);
            if (block == null)
            {
                // Unbalanced HTML — emit the rest verbatim rather than mangling it.
                result.Append(markdown, start, markdown.Length - start);
                break;
            }

            result.Append(ConvertComponentBlock(block));
            offset = start + block.Length;
        }

        return result.ToString();
    }

    /// <summary>
    /// Extracts the <c>&lt;div ...&gt;…&lt;/div&gt;</c> block starting at <paramref name="start"/>,
    /// tracking nested divs (tab panels almost always contain nested divs). Returns null when unbalanced.
    /// </summary>
    private static string? ExtractBalancedDiv(string input, int start)
    {
        // Depth counts "<div" openings minus "</div>" closings from start, and the block's own tag
        // makes it 1. For "<div data-tabs><div data-tab=\"A\">x</div></div>" depth goes 1, 2, 1, 0
        // and the whole string is returned.
        var depth = 0;
        var i = start;

        while (i < input.Length)
        {
            var open = input.IndexOf("<div", i, StringComparison.OrdinalIgnoreCase);
            var close = input.IndexOf("</div>", i, StringComparison.OrdinalIgnoreCase);

            if (close < 0)
            {
                return null;
            }

            if (open >= 0 && open < close)
            {
                depth++;
                // 4 and 6 are the lengths of "<div" and "</div>", so the scan resumes just past
                // the tag found.
                i = open + 4;
            }
            else
            {
                depth--;
                i = close + 6;
                if (depth == 0)
                {
                    return input[start..i];
                }
            }
        }

        return null;
    }

    private static string ConvertComponentBlock(string block)
    {
        var callout = CalloutOpenTagRegex().Match(block);
        if (callout.Success && callout.Index == 0)
        {
            return ConvertCallout(block, callout);
        }

        // Checked after callouts, so any data- div that is neither a callout nor a tabs container
        // simply loses its wrapper and is flattened.
        if (block.StartsWith("<div data-tabs", StringComparison.OrdinalIgnoreCase))
        {
            return ConvertTabs(block);
        }

        return HtmlToPlainMarkdown(StripOuterDiv(block));
    }

    private static string ConvertCallout(string block, Match openTag)
    {
        var type = openTag.Groups["type"].Value;
        // Only the first letter is upper-cased: "warning" becomes "Warning", and an empty
        // attribute value becomes "Note".
        var label = type.Length == 0 ? "Note" : char.ToUpperInvariant(type[0]) + type[1..];
        var lines = HtmlToPlainMarkdown(StripOuterDiv(block)).Split('\n');

        var quote = new StringBuilder();
        quote.Append("> **").Append(label).Append(":** ");
        // Later lines get a "> " prefix so multi-line content stays inside the quote, e.g. "a\nb"
        // with type "tip" gives "> **Tip:** a\n> b".
        for (var i = 0; i < lines.Length; i++)
        {
            if (i == 0)
            {
                quote.Append(lines[i]);
            }
            else
            {
                quote.Append("\n> ").Append(lines[i]);
            }
        }

        return $"\n\n{quote}\n\n";
    }

    private static string ConvertTabs(string block)
    {
        var inner = StripOuterDiv(block);
        var result = new StringBuilder();
        var offset = 0;

        while (offset < inner.Length)
        {
            // The outer tabs wrapper was already stripped, so this finds panels only; text lying
            // between panels is not carried into the result.
            var tabStart = inner.IndexOf("<div data-tab", offset, StringComparison.OrdinalIgnoreCase);
            if (tabStart < 0)
            {
                break;
            }

            var tab = ExtractBalancedDiv(inner, tabStart);
            if (tab == null)
            {
                break;
            }

            var titleMatch = TabTitleRegex().Match(tab);
            // Titles are HTML-decoded, e.g. "A &amp; B" becomes "A & B"; a panel without a
            // matching data-tab attribute is titled "Tab".
            var title = titleMatch.Success ? WebUtility.HtmlDecode(titleMatch.Groups["title"].Value) : "Tab";
            var content = HtmlToPlainMarkdown(StripOuterDiv(tab));

            result.Append("\n\n**").Append(title).Append("**\n\n").Append(content);
            offset = tabStart + tab.Length;
        }

        // When no panel is found, the inner HTML is flattened instead of returning an empty
        // string.
        return result.Length == 0 ? HtmlToPlainMarkdown(inner) : result.Append("\n\n").ToString();
    }

    /// <summary>Removes the outermost <c>&lt;div …&gt;</c> … <c>&lt;/div&gt;</c> wrapper.</summary>
    private static string StripOuterDiv(string block)
    {
        // Content lies between the first '>' and the last "</div>"; if either is missing or out of
        // order, the block is returned unchanged.
        var contentStart = block.IndexOf('>');
        var contentEnd = block.LastIndexOf("</div>", StringComparison.OrdinalIgnoreCase);

        return contentStart < 0 || contentEnd <= contentStart
            ? block
            : block[(contentStart + 1)..contentEnd];
    }

    /// <summary>Converts inline/block HTML produced by the editor back into readable plain markdown.</summary>
    private static string HtmlToPlainMarkdown(string html)
    {
        var text = html;

        // Order matters: tags become newlines and markdown marks before the catch-all strips the
        // rest, and entities are decoded last, so an encoded "&lt;b&gt;" survives as literal text
        // instead of being removed as a tag.
        text = ParagraphBreakRegex().Replace(text, "\n\n");
        text = LineBreakRegex().Replace(text, "\n");
        text = ListItemOpenRegex().Replace(text, "\n- ");
        text = CodeTagRegex().Replace(text, "`");
        text = BoldTagRegex().Replace(text, "**");
        text = ItalicTagRegex().Replace(text, "*");
        text = AnyTagRegex().Replace(text, string.Empty);
        text = WebUtility.HtmlDecode(text);
        text = ExcessBlankLinesRegex().Replace(text, "\n\n");

        // Trim drops the leading and trailing breaks that converted tags leave, e.g. "\n- " from a
        // leading <li>.
        return text.Trim();
    }
}
