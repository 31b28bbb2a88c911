using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.Authorization;

namespace Qualetro.Modules.Projects.Infrastructure.Services;

/// <summary>
/// Resolves projects for the authorization pipeline and other modules, always within one
/// organization: a missing, soft-deleted or other-organization project resolves to null.
/// </summary>
public class ProjectIdResolver : IProjectIdResolver
{
    private readonly ProjectsDbContext _dbContext;

    public ProjectIdResolver(ProjectsDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public Task<long?> ResolveProjectIdAsync(Guid projectPublicId, long organizationId, CancellationToken ct = default)
        => _dbContext.TryResolveProjectIdAsync(projectPublicId, organizationId, ct);

    /// <summary>
    /// IsLocked travels with the result, so callers can tell a read-only project without a second
    /// query.
    /// </summary>
    public Task<ProjectAuthInfo?> GetProjectAuthInfoAsync(Guid projectPublicId, long organizationId, CancellationToken ct = default)
        => _dbContext.Projects.AsNoTracking()
            .Where(p => p.PublicId == projectPublicId && p.OrganizationId == organizationId && !p.IsDeleted)
            .Select(p => new ProjectAuthInfo(p.Id, p.PublicId, p.IsLocked))
            .FirstOrDefaultAsync(ct);

    public Task<ProjectAuthInfo?> GetProjectAuthInfoByIdAsync(long projectId, long organizationId, CancellationToken ct = default)
        => _dbContext.Projects.AsNoTracking()
            .Where(p => p.Id == projectId && p.OrganizationId == organizationId && !p.IsDeleted)
            .Select(p => new ProjectAuthInfo(p.Id, p.PublicId, p.IsLocked))
            .FirstOrDefaultAsync(ct);

    public async Task<Dictionary<long, (Guid PublicId, string Name)>> GetProjectInfoByIdsAsync(
        IEnumerable<long> projectIds, long organizationId, CancellationToken ct = default)
    {
        // Duplicate ids are dropped before they go into the IN list.
        var ids = projectIds.Distinct().ToList();
        // An empty id list returns at once, without a database round trip.
        if (ids.Count == 0)
            return new Dictionary<long, (Guid PublicId, string Name)>();

        var rows = await _dbContext.Projects.AsNoTracking()
            .Where(p => ids.Contains(p.Id) && p.OrganizationId == organizationId && !p.IsDeleted)
            .Select(p => new { p.Id, p.PublicId, p.Name })
            .ToListAsync(ct);
        // Ids that are missing, soft-deleted or in another organization are simply absent from the
        // dictionary, so callers must look them up with TryGetValue.
        return rows.ToDictionary(r => r.Id, r => (r.PublicId, r.Name));
    }
}
