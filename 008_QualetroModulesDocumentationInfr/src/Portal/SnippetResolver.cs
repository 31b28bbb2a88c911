/*
 * Replaces snippet placeholders in markdown with the stored content of the named snippet for one
 * doc version. Inside each snippet body it fills in param placeholders from the reference's
 * arguments, then resolves any snippet references that appear in the result. ResolveSnippetsAsync
 * loads the version's non-deleted snippets once into a case-insensitive name-to-content lookup,
 * which is cached on the instance by version id. ResolveReferences recurses with a path of snippet
 * names to catch cycles and to cap depth. Cycles, excess depth and unknown names become HTML
 * comments and are logged, not thrown.
 */
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Qualetro.Modules.Documentation.Infrastructure.Data;

namespace Qualetro.Modules.Documentation.Infrastructure.Portal;

/// <summary>
/// Resolves <c>{{snippet:name}}</c> and <c>{{param:name|default}}</c> placeholders in markdown content.
/// Used during build/preview to inline shared snippets into guide pages.
/// </summary>
public partial class SnippetResolver : ISnippetResolver
{
    private readonly DocumentationDbContext _dbContext;
    private readonly ILogger<SnippetResolver> _logger;
    /// <summary>
    /// A reference is blocked once the path already holds five names, so five levels of snippets
    /// expand and a sixth nested reference gets the limit comment.
    /// </summary>
    private const int MaxNestingDepth = 5;

    // Cache snippet lookups per doc version to avoid repeated DB queries
    private readonly Dictionary<long, Dictionary<string, string>> _cache = new();

    public SnippetResolver(DocumentationDbContext dbContext, ILogger<SnippetResolver> logger)
    {
        _dbContext = dbContext;
        _logger = logger;
    }

    public async Task<string> ResolveSnippetsAsync(string content, long docVersionId, CancellationToken ct = default)
    {
        // Null, empty and whitespace-only content is returned unchanged without a database query.
        if (string.IsNullOrWhiteSpace(content))
        {
            return content;
        }

        // Fast path — no placeholders present
        if (!content.Contains("{{snippet:", StringComparison.OrdinalIgnoreCase))
        {
            return content;
        }

        // One lookup serves every recursion level.
        var lookup = await GetSnippetLookupAsync(docVersionId, ct);
        // Top-level content starts with an empty path, so its direct references are depth one.
        return ResolveReferences(content, lookup, [], docVersionId);
    }

    private string ResolveReferences(
        string content,
        IReadOnlyDictionary<string, string> lookup,
        IReadOnlyList<string> path,
        long docVersionId)
    {
        // Also repeated for each expanded snippet body, which often has no nested references.
        if (!content.Contains("{{snippet:", StringComparison.OrdinalIgnoreCase))
        {
            return content;
        }

        return SnippetPlaceholderRegex().Replace(content, match =>
        {
            var snippetToken = match.Groups[1].Value.Trim();
            // Splitting on whitespace into at most two parts turns "callout title="Hi" size="big""
            // into the name "callout" and the raw arguments string "title="Hi" size="big"".
            var parts = snippetToken.Split((char[]?)null, 2, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0)
            {
                // A token of only spaces trims to empty, so the placeholder is left as written.
                return match.Value;
            }

            var snippetName = parts[0];
            var argsString = parts.Length > 1 ? parts[1] : string.Empty;

            // Cycle detection
            if (path.Contains(snippetName, StringComparer.OrdinalIgnoreCase))
            {
                // For the path [a, b] and the name a, this gives "a → b → a".
                var cycle = string.Join(" → ", [.. path, snippetName]);
                _logger.LogWarning("Snippet cycle detected: {Cycle} in version {VersionId}", cycle, docVersionId);
                return $"<!-- Snippet cycle: {cycle} -->";
            }

            if (path.Count >= MaxNestingDepth)
            {
                _logger.LogWarning("Snippet nesting limit ({Limit}) exceeded at '{SnippetName}' in version {VersionId}",
                    MaxNestingDepth, snippetName, docVersionId);
                return $"<!-- Snippet nesting limit exceeded: {snippetName} -->";
            }

            // The lookup ignores case, so "Callout" finds a snippet stored as "callout".
            if (!lookup.TryGetValue(snippetName, out var snippetContent))
            {
                _logger.LogWarning("Snippet '{SnippetName}' not found in version {VersionId}", snippetName, docVersionId);
                return $"<!-- Snippet not found: {snippetName} -->";
            }

            var arguments = ParseArguments(argsString);
            // Params are filled before nested resolution, so arguments apply only to this
            // snippet's own body, and argument values that contain snippet placeholders are
            // expanded too.
            var resolved = SubstituteParams(snippetContent, arguments, snippetName, docVersionId);
            return ResolveReferences(resolved, lookup, [.. path, snippetName], docVersionId);
        });
    }

    private string SubstituteParams(
        string body,
        IReadOnlyDictionary<string, string> arguments,
        string snippetName,
        long docVersionId)
    {
        // Bodies without param placeholders skip the regex pass.
        if (!body.Contains("{{param:", StringComparison.OrdinalIgnoreCase))
        {
            return body;
        }

        return ParamPlaceholderRegex().Replace(body, match =>
        {
            var paramName = match.Groups[1].Value.Trim();
            // "{{param:color|}}" counts as having a default, the empty string, while
            // "{{param:color}}" has none; only the name is trimmed.
            var hasDefault = match.Groups[2].Success;
            var defaultValue = match.Groups[2].Value;

            if (arguments.TryGetValue(paramName, out var val))
            {
                return val;
            }

            if (hasDefault)
            {
                return defaultValue;
            }

            _logger.LogWarning("Snippet '{SnippetName}' parameter '{ParamName}' has no argument and no default in version {VersionId}",
                snippetName, paramName, docVersionId);
            // The unfilled placeholder stays in the output.
            return match.Value;
        });
    }

    private static Dictionary<string, string> ParseArguments(string argsString)
    {
        // Keys ignore case, and a repeated argument name keeps its last value.
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(argsString))
        {
            return result;
        }

        foreach (Match match in ArgumentRegex().Matches(argsString))
        {
            // Values must be quoted with straight or curly quotes and cannot contain quotes, so
            // unquoted values are skipped.
            result[match.Groups[1].Value] = match.Groups[2].Value;
        }

        return result;
    }

    private async Task<Dictionary<string, string>> GetSnippetLookupAsync(long docVersionId, CancellationToken ct)
    {
        // Entries never expire, so snippet edits made after the first load are not seen by this
        // instance.
        if (_cache.TryGetValue(docVersionId, out var cached))
        {
            return cached;
        }

        var snippets = await _dbContext.DocSnippets
            .Where(s => s.DocVersionId == docVersionId && !s.IsDeleted)
            .Select(s => new { s.Name, s.Content })
            .ToListAsync(ct);

        // ToDictionary throws if two non-deleted snippets in the version have names that differ
        // only in case.
        var lookup = snippets.ToDictionary(
            s => s.Name,
            s => s.Content,
            StringComparer.OrdinalIgnoreCase);

        _cache[docVersionId] = lookup;
        return lookup;
    }

    /// <summary>
    /// Neither the name nor the arguments can contain '}'.
    /// </summary>
    [GeneratedRegex(@"\{\{snippet:([^}]+)\}\}", RegexOptions.IgnoreCase)]
    private static partial Regex SnippetPlaceholderRegex();

    /// <summary>
    /// Group 1 is the name, which excludes '|' and '}'; group 2 is the optional default after '|'.
    /// </summary>
    [GeneratedRegex(@"\{\{param:([^}|]+)(?:\|([^}]*))?\}\}", RegexOptions.IgnoreCase)]
    private static partial Regex ParamPlaceholderRegex();

    /// <summary>
    /// Names start with a letter or underscore and go on with word characters or hyphens.
    /// </summary>
    [GeneratedRegex(@"([A-Za-z_][\w-]*)\s*=\s*[""“”]([^""“”]*)[""“”]")]
    private static partial Regex ArgumentRegex();
}
