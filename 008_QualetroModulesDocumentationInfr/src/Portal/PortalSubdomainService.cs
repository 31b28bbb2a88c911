/*
 * Turns user-supplied or slug-derived text into a lowercase DNS label for a documentation portal
 * and checks it against stored documentation rows. ValidateAndNormalize rejects bad input with
 * ValidationException. NormalizeOrNull applies the same length, pattern and reserved-word checks
 * but returns null instead, which lets AllocateDefaultAsync skip unusable slugs rather than fail.
 * AllocateDefaultAsync tries the project slug, then the org-project combination, then numbered
 * variants, calling IsAvailableAsync against the database for each candidate.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Documentation.Infrastructure.Data;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Documentation.Infrastructure.Portal;

/// <summary>
/// Validates portal subdomain labels and finds an available one for a
/// documentation row.
/// </summary>
public class PortalSubdomainService : IPortalSubdomainService
{
    private const int MinLength = 3;
    private const int MaxLength = 63; // DNS label max

    /// <summary>
    /// Lowercase alphanumeric labels separated by single hyphens; must start and end
    /// with an alphanumeric (covers the "no leading/trailing/consecutive hyphen" rule).
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex SubdomainRegex = new(
        "^[a-z0-9]+(?:-[a-z0-9]+)*$",
        System.Text.RegularExpressions.RegexOptions.Compiled);

    /// <summary>
    /// Labels that could be confused with platform infrastructure or are otherwise
    /// reserved.
    /// </summary>
    private static readonly HashSet<string> Reserved = new(StringComparer.OrdinalIgnoreCase)
    {
        "www", "docs", "api", "app", "mock", "preview", "admin", "static",
        "assets", "cdn", "mail", "status", "support", "help", "portal", "dashboard",
    };

    private readonly DocumentationDbContext _dbContext;

    public PortalSubdomainService(DocumentationDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public string ValidateAndNormalize(string input)
    {
        // Null becomes empty, which then fails the length check; trimming and lowering happen
        // before every check, so " My-Docs " is returned as "my-docs".
        var label = (input ?? string.Empty).Trim().ToLowerInvariant();

        if (label.Length is < MinLength or > MaxLength)
            throw new Shared.Exceptions.ValidationException(
                $"Subdomain must be between {MinLength} and {MaxLength} characters.",
                "INVALID_SUBDOMAIN");

        // Runs after the length check, so the pattern only sees 3 to 63 characters; "a--b" and
        // "-abc" fail here.
        if (!SubdomainRegex.IsMatch(label))
            throw new Shared.Exceptions.ValidationException(
                "Subdomain may contain only lowercase letters, numbers, and single hyphens " +
                "(no leading or trailing hyphen).",
                "INVALID_SUBDOMAIN");

        // Reserved words are tested only after normalization, so "API" is rejected as "api".
        if (Reserved.Contains(label))
            throw new Shared.Exceptions.ValidationException(
                $"'{label}' is reserved and cannot be used as a portal subdomain.",
                "RESERVED_SUBDOMAIN");

        return label;
    }

    /// <summary>
    /// IgnoreQueryFilters drops every global filter on the query, so the deleted check below is
    /// what stops soft-deleted rows from holding a label; excludeDocumentationId lets a row keep
    /// its own current subdomain.
    /// </summary>
    public async Task<bool> IsAvailableAsync(string subdomain, long excludeDocumentationId, CancellationToken ct = default)
    {
        // Deleted rows are excluded explicitly.
        var taken = await _dbContext.Documentations
            .IgnoreQueryFilters()
            .AsNoTracking()
            .AnyAsync(d => d.PortalSubdomain == subdomain
                        && d.Id != excludeDocumentationId
                        && !d.IsDeleted,
                ct);

        return !taken;
    }

    public async Task<string> AllocateDefaultAsync(
        string projectSlug, string orgSlug, long documentationId, CancellationToken ct = default)
    {
        string? baseLabel = null;
        foreach (var candidate in new[] { NormalizeOrNull(projectSlug), NormalizeOrNull($"{orgSlug}-{projectSlug}") })
        {
            if (candidate == null) continue;
            // Remembers the first candidate that validated, even if it is taken, so numbered
            // suffixes grow from the project slug when that is valid, else from the org-project
            // label.
            baseLabel ??= candidate;
            if (await IsAvailableAsync(candidate, documentationId, ct))
                return candidate;
        }

        // When neither slug validates, the numbered candidates start from docs-portal.
        var stem = baseLabel is null or "" ? "docs-portal" : baseLabel;
        // 58 plus the longest suffix "-9999" gives exactly 63, the label maximum; trimming a
        // trailing hyphen prevents a double hyphen such as "abc--2", which the pattern would
        // reject.
        if (stem.Length > 58) stem = stem[..58].TrimEnd('-');

        // Tries stem-2, stem-3 and so on with one database query each, up to 9998 attempts before
        // giving up.
        for (var suffix = 2; suffix <= 9999; suffix++)
        {
            var candidate = $"{stem}-{suffix}";
            if (await IsAvailableAsync(candidate, documentationId, ct))
                return candidate;
        }

        throw new InvalidOperationException("Could not allocate a unique portal subdomain.");
    }

    /// <summary>Slug → lowercase label, but only if it would validate as a subdomain.</summary>
    private static string? NormalizeOrNull(string? input)
    {
        var label = (input ?? string.Empty).Trim().ToLowerInvariant();
        if (label.Length is < MinLength or > MaxLength) return null;
        if (!SubdomainRegex.IsMatch(label)) return null;
        if (Reserved.Contains(label)) return null;
        return label;
    }
}
