/*
 * Builds pipe-delimited strings from a page's fields, from an API snapshot's name and spec text,
 * or from the renderer version plus a documentation's display and feature settings, and reduces
 * each string to a SHA-256 digest through one shared helper. Only the global string carries the
 * renderer version, so changing that constant changes every global hash but leaves page and API
 * hashes unchanged. The methods share no state and can be called in any order.
 */
using System.Security.Cryptography;
using System.Text;
using Qualetro.Modules.Documentation.Domain.Entities;

namespace Qualetro.Modules.Documentation.Infrastructure.Portal;

/// <summary>
/// Computes SHA-256 hashes of portal content and settings to detect when
/// re-generation is needed. The global hash includes all visual settings;
/// per-page and per-API hashes include only content fields.
/// </summary>
public class ContentHasher : IContentHasher
{
    // Bump when the renderer produces different HTML for the same inputs — invalidates every
    // project's stored hashes so they re-upload on next save.
    private const string RendererVersion = "36";

    public string ComputePageHash(DocPage page)
    {
        // A change to the slug, title, content, page type or structured content yields a new hash,
        // and no other property of the page affects it.
        return ComputeSha256($"{page.Slug}|{page.Title}|{page.Content}|{page.PageType}|{page.StructuredContent}");
    }

    public string ComputeApiSnapshotHash(ApiSpecSnapshot snapshot)
    {
        return ComputeSha256($"{snapshot.SpecName}|{snapshot.OpenApiSnapshot}");
    }

    public string ComputeGlobalHash(Domain.Entities.Documentation documentation)
    {
        var sb = new StringBuilder(1024);
        // The "rv36|" prefix ties the hash to RendererVersion; changing the constant to 37, for
        // example, changes the input and so every global hash, even with identical settings.
        sb.Append("rv").Append(RendererVersion).Append('|');
        sb.Append(documentation.Theme);
        sb.Append('|').Append(documentation.PrimaryColor);
        sb.Append('|').Append(documentation.AccentColor);
        sb.Append('|').Append(documentation.BackgroundColor);
        sb.Append('|').Append(documentation.FontFamily);
        sb.Append('|').Append(documentation.CodeFontFamily);
        sb.Append('|').Append(documentation.CustomFontUrl);
        sb.Append('|').Append(documentation.CustomCodeFontUrl);
        // Booleans append as True or False, and a null string appends nothing, so a null field and
        // an empty field give the same hash.
        sb.Append('|').Append(documentation.EnableDarkMode);
        sb.Append('|').Append(documentation.LogoUrl);
        sb.Append('|').Append(documentation.FaviconUrl);
        sb.Append('|').Append(documentation.FooterText);
        sb.Append('|').Append(documentation.SiteTitle);
        sb.Append('|').Append(documentation.MetaDescription);
        sb.Append('|').Append(documentation.OgImageUrl);
        sb.Append('|').Append(documentation.HeadScripts);
        sb.Append('|').Append(documentation.BodyScripts);
        sb.Append('|').Append(documentation.EnableSearch);
        sb.Append('|').Append(documentation.EnablePlayground);
        sb.Append('|').Append(documentation.EnableCodeExamples);
        sb.Append('|').Append(documentation.EnableAiChat);
        sb.Append('|').Append(documentation.EnableFeedback);
        sb.Append('|').Append(documentation.EnableTableOfContents);
        sb.Append('|').Append(documentation.HideQualetroBranding);
        sb.Append('|').Append(documentation.ContentWidthMode);
        sb.Append('|').Append(documentation.EnableCopyPageMarkdown);
        sb.Append('|').Append(documentation.EnableDownloadApiSpec);
        sb.Append('|').Append(documentation.EnableOpenInChatGpt);
        sb.Append('|').Append(documentation.EnableOpenInClaude);
        sb.Append('|').Append(documentation.LogoHref);
        sb.Append('|').Append(documentation.EyebrowStyle);
        sb.Append('|').Append(documentation.LogoPosition);
        sb.Append('|').Append(documentation.DefaultThemeMode);
        sb.Append('|').Append(documentation.ShowThemeToggle);
        // The order of the appends is part of the input, so moving one changes every global hash
        // even when no setting changed.
        return ComputeSha256(sb.ToString());
    }

    /// <summary>
    /// All three hashes go through this single helper, so they share one hashing routine and one
    /// output format.
    /// </summary>
    private static string ComputeSha256(string input) => Shared.Security.Hashing.Sha256HexLower(input);
}
