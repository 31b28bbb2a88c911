/*
 * Serves mock-server lookups through a read-through in-memory cache: each method builds a string
 * key, returns a cache hit directly, and otherwise queries the database or version resolver and
 * stores the result under a fixed absolute expiry. Four kinds of data are cached: mock servers
 * with their rules, per-project spec routing info, resolved spec versions, and per-organization
 * defaults. Entries never refresh early, so database changes show up only after the matching TTL
 * runs out.
 */
using Microsoft.Extensions.Caching.Memory;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Contracts;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.MockServer.Domain.Entities;
using Qualetro.Modules.MockServer.Infrastructure.Data;

namespace Qualetro.Modules.MockServer.Infrastructure.Services;

public sealed class MockServerConfigCache : IMockServerConfigCache
{
    /// <summary>
    /// Lifetimes run from the moment of insertion, not from the last read; servers expire fastest
    /// (10 s), so rule edits reach the mock endpoint within that window.
    /// </summary>
    private static readonly TimeSpan ServerTtl = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan SpecRoutingTtl = TimeSpan.FromSeconds(60);
    private static readonly TimeSpan VersionTtl = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan OrgDefaultsTtl = TimeSpan.FromSeconds(60);
    private readonly MockServerDbContext _dbContext;
    private readonly ApiDesignDbContext _apiDesignDbContext;
    private readonly IVersionResolver _versionResolver;
    private readonly IMemoryCache _cache;

    public MockServerConfigCache(
        MockServerDbContext dbContext,
        ApiDesignDbContext apiDesignDbContext,
        IVersionResolver versionResolver,
        IMemoryCache cache)
    {
        _dbContext = dbContext;
        _apiDesignDbContext = apiDesignDbContext;
        _versionResolver = versionResolver;
        _cache = cache;
    }

    public async Task<Domain.Entities.MockServer?> GetMockServerWithRulesAsync(
        string mockCode, CancellationToken ct = default)
    {
        var key = $"mock:server:{mockCode}";
        // A null server is also cached, so an unknown or deleted mock code keeps returning null
        // for up to 10 s without hitting the database.
        if (_cache.TryGetValue(key, out Domain.Entities.MockServer? cached))
            return cached;

        var server = await _dbContext.MockServers
            .AsNoTracking()
            .Include(m => m.Rules.Where(r => r.IsActive).OrderBy(r => r.Priority))
            .FirstOrDefaultAsync(m => m.MockCode == mockCode && !m.IsDeleted, ct);

        // Size = 1 counts each entry as one unit toward any size limit set on the shared
        // IMemoryCache.
        _cache.Set(key, server, new MemoryCacheEntryOptions
        {
            AbsoluteExpirationRelativeToNow = ServerTtl,
            Size = 1
        });

        return server;
    }

    public async Task<MockSpecRoutingInfo> GetSpecRoutingInfoAsync(
        long projectId, CancellationToken ct = default)
    {
        var key = $"mock:specrouting:{projectId}";
        // The null check is defensive, because this method always stores a non-null info object.
        if (_cache.TryGetValue(key, out MockSpecRoutingInfo? cached) && cached is not null)
            return cached;

        var spec = await _apiDesignDbContext.ApiSpecifications
            .AsNoTracking()
            .Where(s => s.ProjectId == projectId && s.VersioningStrategy != null && !s.IsDeleted)
            .Select(s => new { s.Id, s.VersioningStrategy })
            .FirstOrDefaultAsync(ct);

        // This is a second query, so the base path may come from a different specification than
        // the id and versioning strategy above.
        var basePath = await _apiDesignDbContext.ApiSpecifications
            .AsNoTracking()
            .Where(s => s.ProjectId == projectId && !s.IsDeleted && s.BasePath != null)
            .Select(s => s.BasePath!)
            .FirstOrDefaultAsync(ct);

        // If no matching rows exist, the info still gets cached with null fields, so projects
        // without specs are not re-queried for 60 s.
        var info = new MockSpecRoutingInfo(spec?.Id, spec?.VersioningStrategy, basePath);

        _cache.Set(key, info, new MemoryCacheEntryOptions
        {
            AbsoluteExpirationRelativeToNow = SpecRoutingTtl,
            Size = 1
        });

        return info;
    }

    public async Task<ResolvedVersionDto?> GetResolvedVersionAsync(
        long specId, string versionIdentifier, CancellationToken ct = default)
    {
        // The identifier is lowercased only in the key, so "V2" and "v2" share one entry;
        // whichever casing is requested first is what reaches the resolver.
        var key = $"mock:version:{specId}:{versionIdentifier.ToLowerInvariant()}";
        if (_cache.TryGetValue(key, out ResolvedVersionDto? cached))
            return cached;

        var resolved = await _versionResolver.ResolveVersionAsync(specId, versionIdentifier, ct);

        // A null resolution is cached as well, so an unknown version stays unresolved for 30 s.
        _cache.Set(key, resolved, new MemoryCacheEntryOptions
        {
            AbsoluteExpirationRelativeToNow = VersionTtl,
            Size = 1
        });

        return resolved;
    }

    public async Task<Domain.Entities.OrgMockServerDefaults?> GetOrgDefaultsAsync(
        long organizationId, CancellationToken ct = default)
    {
        var key = $"mock:orgdefaults:{organizationId}";
        if (_cache.TryGetValue(key, out Domain.Entities.OrgMockServerDefaults? cached) && cached is not null)
            return cached;

        // When an organization has no stored row, built-in defaults from CreateDefault are cached
        // instead, so the result is never null.
        var defaults = await _dbContext.OrgMockServerDefaults
            .AsNoTracking()
            .FirstOrDefaultAsync(d => d.OrganizationId == organizationId, ct)
            ?? Domain.Entities.OrgMockServerDefaults.CreateDefault(organizationId);

        _cache.Set(key, defaults, new MemoryCacheEntryOptions
        {
            AbsoluteExpirationRelativeToNow = OrgDefaultsTtl,
            Size = 1
        });

        return defaults;
    }
}
