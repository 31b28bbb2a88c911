/*
 * Maps a public GUID of a mock-server resource, scoped to an organization, to the id of the
 * project that owns it. Resource kinds are dispatched through a switch to one query builder per
 * kind. The builders are public and static, so the same queries can be built without this service.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.MockServer.Infrastructure.Data;
using Qualetro.Shared.Authorization;

namespace Qualetro.Modules.MockServer.Infrastructure.Services;

/// <summary>
/// The four listed kinds match the switch cases below; any other kind reaching the method throws.
/// </summary>
[ResolvesProjectResource(
    ProjectScopedResource.MockServer, ProjectScopedResource.MockRule,
    ProjectScopedResource.SmartMockMatchingRule, ProjectScopedResource.MockRequestLog)]
public sealed class MockServerSubResourceProjectResolver : ISubResourceProjectResolver
{
    private readonly MockServerDbContext _db;

    public MockServerSubResourceProjectResolver(MockServerDbContext db)
    {
        _db = db;
    }

    public async Task<long?> ResolveProjectIdAsync(ProjectScopedResource resource, Guid publicId, long organizationId, CancellationToken ct = default)
    {
        // Each branch returns null when nothing matches: wrong organization, unknown GUID, or a
        // deleted record.
        return resource switch
        {
            ProjectScopedResource.MockServer =>
                await BuildMockServerQuery(_db, publicId, organizationId).FirstOrDefaultAsync(ct),
            ProjectScopedResource.MockRule =>
                await BuildMockRuleQuery(_db, publicId, organizationId).FirstOrDefaultAsync(ct),
            ProjectScopedResource.SmartMockMatchingRule =>
                await BuildSmartMockRuleQuery(_db, publicId, organizationId).FirstOrDefaultAsync(ct),
            ProjectScopedResource.MockRequestLog =>
                await BuildMockRequestLogQuery(_db, publicId, organizationId).FirstOrDefaultAsync(ct),
            _ => throw new NotSupportedException($"{nameof(MockServerSubResourceProjectResolver)} does not resolve {resource}."),
        };
    }

    /// <summary>
    /// The organization is checked in the filter, so a GUID from another organization resolves to
    /// null.
    /// </summary>
    public static IQueryable<long?> BuildMockServerQuery(MockServerDbContext db, Guid publicId, long organizationId)
    {
        return db.MockServers
            .AsNoTracking()
            .Where(s => s.PublicId == publicId && s.OrganizationId == organizationId && !s.IsDeleted)
            .Select(s => (long?)s.ProjectId);
    }

    /// <summary>
    /// Rules have no organization of their own, so ownership and deletion are checked through the
    /// parent mock server; a rule under a deleted server resolves to null.
    /// </summary>
    public static IQueryable<long?> BuildMockRuleQuery(MockServerDbContext db, Guid publicId, long organizationId)
    {
        return db.MockRules
            .AsNoTracking()
            .Where(r => r.PublicId == publicId && !r.IsDeleted
                && r.MockServer.OrganizationId == organizationId
                && !r.MockServer.IsDeleted)
            .Select(r => (long?)r.MockServer.ProjectId);
    }

    public static IQueryable<long?> BuildSmartMockRuleQuery(MockServerDbContext db, Guid publicId, long organizationId)
    {
        return db.SmartMockMatchingRules
            .AsNoTracking()
            .Where(r => r.PublicId == publicId && !r.IsDeleted
                && r.MockServer.OrganizationId == organizationId
                && !r.MockServer.IsDeleted)
            .Select(r => (long?)r.MockServer.ProjectId);
    }

    public static IQueryable<long?> BuildMockRequestLogQuery(MockServerDbContext db, Guid publicId, long organizationId)
    {
        // Unlike the other child queries, logs are filtered only through their server's
        // organization and deletion flag, with no deletion check on the log itself.
        return db.MockRequestLogs
            .AsNoTracking()
            .Where(l => l.PublicId == publicId
                && l.MockServer.OrganizationId == organizationId
                && !l.MockServer.IsDeleted)
            .Select(l => (long?)l.MockServer.ProjectId);
    }
}
