/*
 * Resolves a caller-supplied version identifier for one API specification into a read-only version
 * summary, or null when nothing matches. Non-deleted versions are tried by exact version number,
 * then by alias, then the keyword "latest"; any other unknown identifier falls back to the
 * specification's versioning strategy. The keyword path and the fallback share one
 * latest-published query. All queries run without tracking, so results are detached from the
 * context.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Contracts;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Domain.Enums;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.ApiDesign.Domain.ValueObjects;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Services;

public class VersionResolver : IVersionResolver
{
    private readonly ApiDesignDbContext _dbContext;

    public VersionResolver(ApiDesignDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    /// <summary>
    /// The lookup order sets precedence: a version number match wins over an alias match, and a
    /// version numbered or aliased "latest" is returned before the keyword is considered. A null or
    /// whitespace identifier throws before any query runs.
    /// </summary>
    public async Task<ResolvedVersionDto?> ResolveVersionAsync(long specId, string versionIdentifier, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(versionIdentifier);

        // Try by version number
        var version = await _dbContext.SpecVersions
            .AsNoTracking()
            .Where(v => v.ApiSpecificationId == specId &&
                        v.VersionNumber == versionIdentifier &&
                        !v.IsDeleted)
            .Select(v => new ResolvedVersionDto(
                v.Id,
                v.PublicId,
                v.VersionNumber,
                v.Alias,
                v.Status,
                v.SunsetAt))
            .FirstOrDefaultAsync(ct);

        if (version != null)
        {
            return version;
        }

        // Try by alias
        version = await _dbContext.SpecVersions
            .AsNoTracking()
            .Where(v => v.ApiSpecificationId == specId &&
                        v.Alias == versionIdentifier &&
                        !v.IsDeleted)
            .Select(v => new ResolvedVersionDto(
                v.Id,
                v.PublicId,
                v.VersionNumber,
                v.Alias,
                v.Status,
                v.SunsetAt))
            .FirstOrDefaultAsync(ct);

        if (version != null)
        {
            return version;
        }

        // Handle 'latest' keyword
        if (string.Equals(versionIdentifier, "latest", StringComparison.OrdinalIgnoreCase))
        {
            // The comparison ignores case, so "Latest" and "LATEST" also pick the newest published
            // version.
            return await GetLatestPublishedVersionAsync(specId, ct);
        }

        // Fallback to default_version behavior if the identifier was a version/alias we don't know
        var spec = await _dbContext.ApiSpecifications
            .AsNoTracking()
            .Where(s => s.Id == specId && !s.IsDeleted)
            .Select(s => new { s.VersioningStrategy })
            .FirstOrDefaultAsync(ct);

        // A missing or deleted specification, or one with no versioning strategy, leaves this
        // null, skips both branches and ends in null.
        if (spec?.VersioningStrategy != null && spec.VersioningStrategy.StrictMode)
        {
            return null; // In strict mode, unknown identifier stays unresolved
        }

        if (spec?.VersioningStrategy != null)
        {
            // Latest and Specific both give the newest published version here; RequireExplicit and
            // any other value give null.
            return spec.VersioningStrategy.DefaultBehavior switch
            {
                DefaultVersionBehavior.Latest => await GetLatestPublishedVersionAsync(specId, ct),
                DefaultVersionBehavior.Specific => await GetLatestPublishedVersionAsync(specId, ct),
                DefaultVersionBehavior.RequireExplicit => null,
                _ => null
            };
        }

        return null;
    }

    /// <summary>
    /// Only published, non-deleted versions count, newest PublishedAt first: if 1.0 was published
    /// before 2.0, this returns 2.0. It returns null when none is published.
    /// </summary>
    private async Task<ResolvedVersionDto?> GetLatestPublishedVersionAsync(long specId, CancellationToken ct)
    {
        return await _dbContext.SpecVersions
            .AsNoTracking()
            .Where(v => v.ApiSpecificationId == specId &&
                        v.Status == VersionStatus.Published &&
                        !v.IsDeleted)
            .OrderByDescending(v => v.PublishedAt)
            .Select(v => new ResolvedVersionDto(
                v.Id,
                v.PublicId,
                v.VersionNumber,
                v.Alias,
                v.Status,
                v.SunsetAt))
            .FirstOrDefaultAsync(ct);
    }
}
