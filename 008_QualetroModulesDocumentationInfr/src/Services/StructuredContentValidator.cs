/*
 * Checks that a documentation page's structured JSON content has the top-level keys its page type
 * requires, and throws an ArgumentException naming every absent key.
 */
using Qualetro.Modules.Documentation.Domain.Enums;

namespace Qualetro.Modules.Documentation.Infrastructure.Services;

public class StructuredContentValidator
{
    /// <summary>
    /// Required top-level property names for each page type; page types not listed here skip
    /// validation.
    /// </summary>
    private static readonly Dictionary<DocPageType, string[]> RequiredKeys = new()
    {
        [DocPageType.GettingStarted] = ["prerequisites", "installSteps", "firstApiCall", "nextSteps"],
        [DocPageType.Authentication] = ["methods", "securityNotes"],
        [DocPageType.Environments] = ["environments"],
        [DocPageType.ErrorCodes] = ["categories", "errors"],
        [DocPageType.RateLimits] = ["tiers", "headers"],
        [DocPageType.Webhooks] = ["events", "verification", "retryPolicy"],
        [DocPageType.Sdks] = ["sdks"],
        [DocPageType.Changelog] = ["entries"],
    };

    public void Validate(DocPageType pageType, string structuredContent)
    {
        if (!RequiredKeys.TryGetValue(pageType, out var required))
            return;

        // Null or blank content passes, so only supplied content is checked.
        if (string.IsNullOrWhiteSpace(structuredContent))
            return;

        using var doc = System.Text.Json.JsonDocument.Parse(structuredContent);
        var root = doc.RootElement;

        // Key matching is case-sensitive and checks only the root object; for Webhooks,
        // {"events":[]} reports "verification, retryPolicy" as missing.
        var missing = required.Where(k => !root.TryGetProperty(k, out _)).ToArray();
        if (missing.Length > 0)
            throw new ArgumentException(
                $"structuredContent for {pageType} is missing required keys: {string.Join(", ", missing)}");
    }
}
