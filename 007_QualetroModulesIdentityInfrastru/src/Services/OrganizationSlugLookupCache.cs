/*
 * Resolves an organization slug to its numeric id, serving repeat lookups from an in-memory cache
 * for five minutes and falling back to one database query on a miss. Keys are the lowercased slug
 * behind a fixed prefix, so Evict must build the key the same way to remove an entry.
 */
using Microsoft.Extensions.Caching.Memory;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Identity.Infrastructure.Data;
using Qualetro.Shared.Tenancy;

namespace Qualetro.Modules.Identity.Infrastructure.Services;

public class OrganizationSlugLookupCache : IOrganizationSlugLookupCache
{
    private const string KeyPrefix = "tenancy:slug:";
    private static readonly TimeSpan CacheTtl = TimeSpan.FromMinutes(5);

    private readonly IMemoryCache _cache;
    private readonly IdentityDbContext _dbContext;

    public OrganizationSlugLookupCache(IMemoryCache cache, IdentityDbContext dbContext)
    {
        _cache = cache;
        _dbContext = dbContext;
    }

    public async ValueTask<long?> TryGetOrgIdBySlugAsync(string slug, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(slug))
        {
            return null;
        }

        var key = KeyPrefix + slug.ToLowerInvariant();

        // A cached null also counts as a hit, so an unknown slug keeps returning null without a
        // query until the entry expires or Evict removes it.
        if (_cache.TryGetValue(key, out long? cached))
        {
            return cached;
        }

        // Soft-deleted organizations are excluded, so their slugs resolve to null and that null is
        // cached like any other result.
        var orgId = await _dbContext.Organizations
            .AsNoTracking()
            .Where(o => o.Slug == slug && !o.IsDeleted)
            .Select(o => (long?)o.Id)
            .FirstOrDefaultAsync(ct);

        _cache.Set(key, orgId, new MemoryCacheEntryOptions
        {
            AbsoluteExpirationRelativeToNow = CacheTtl,
            Size = 1 // needed when SizeLimit is set on the MemoryCache
        });

        return orgId;
    }

    public void Evict(string slug)
    {
        if (string.IsNullOrWhiteSpace(slug))
        {
            return;
        }

        _cache.Remove(KeyPrefix + slug.ToLowerInvariant());
    }
}
