/*
 * Proposes alternative organization slugs built from a base slug. It forms up to ten candidates,
 * the five word suffixes first and then "-1" through "-5". It drops any that break the length or
 * reserved rules, and removes those already used by live organizations in one database query. It
 * returns the first maxSuggestions that remain, in that order.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Identity.Contracts;
using Qualetro.Modules.Identity.Infrastructure.Data;
using Qualetro.Shared.Tenancy;

namespace Qualetro.Modules.Identity.Infrastructure.Services;

public class SlugSuggestionService : ISlugSuggestionService
{
    private const int MaxNumeric = 5;

    private static readonly string[] SuffixVariants = ["-co", "-inc", "-hq", "-team", "-app"];

    private readonly IdentityDbContext _dbContext;

    public SlugSuggestionService(IdentityDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public async Task<IReadOnlyList<string>> SuggestAsync(
        string baseSlug,
        int maxSuggestions = 3,
        CancellationToken ct = default)
    {
        // A blank base or a non-positive limit returns an empty list without touching the
        // database.
        if (string.IsNullOrWhiteSpace(baseSlug) || maxSuggestions <= 0)
        {
            return [];
        }

        var candidates = new List<string>(SuffixVariants.Length + MaxNumeric);

        foreach (var suffix in SuffixVariants)
        {
            var candidate = baseSlug + suffix;
            if (IsValidCandidate(candidate))
            {
                candidates.Add(candidate);
            }
        }

        // For a 60-character base, "-co" gives 63 characters and is kept, "-inc" gives 64 and is
        // dropped, and "-1" gives 62 and is kept.
        for (var n = 1; n <= MaxNumeric; n++)
        {
            var candidate = $"{baseSlug}-{n}";
            if (IsValidCandidate(candidate))
            {
                candidates.Add(candidate);
            }
        }

        if (candidates.Count == 0)
        {
            return [];
        }

        var takenSlugs = await _dbContext.Organizations
            .AsNoTracking()
            .Where(o => candidates.Contains(o.Slug) && !o.IsDeleted)
            .Select(o => o.Slug)
            .ToListAsync(ct);

        // The comparison ignores case, so a stored slug that differs only in case still blocks its
        // candidate.
        var takenSet = new HashSet<string>(takenSlugs, StringComparer.OrdinalIgnoreCase);

        // For example, base "acme" with "acme-co" taken and a limit of 3 yields "acme-inc",
        // "acme-hq" and "acme-team".
        return candidates
            .Where(c => !takenSet.Contains(c))
            .Take(maxSuggestions)
            .ToList();
    }

    /// <summary>
    /// Applies only the validator's length and reserved rules, not its character pattern, so
    /// characters in the base slug are not checked here.
    /// </summary>
    private static bool IsValidCandidate(string slug)
    {
        if (slug.Length < 3 || slug.Length > 63)
        {
            return false;
        }

        if (ReservedSlugs.IsReserved(slug) || ReservedSlugs.HasReservedSuffix(slug))
        {
            return false;
        }

        return true;
    }
}
