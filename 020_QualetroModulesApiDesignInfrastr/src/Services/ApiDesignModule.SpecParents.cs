using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Contracts;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Domain.Enums;
using Qualetro.Modules.Projects.Domain.Entities;
using Qualetro.Shared.Abstractions;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Services;

public partial class ApiDesignModule : IApiDesignModule
{
    /// <summary>
    /// Resolves an api-design spec's public id to its host project's public
    /// id and the public id of the spec's newest non-deleted Draft or
    /// Published version. The project must be visible to the caller's
    /// organization. Returns null when the spec doesn't exist, is
    /// soft-deleted, the project no longer resolves for this organization,
    /// or the spec has no such version. Callers surface this as a not-found
    /// result.
    /// </summary>
    public async Task<(Guid ProjectPublicId, Guid SpecVersionPublicId)?> ResolveSpecificationProjectAsync(
        Guid specPublicId,
        long organizationId,
        CancellationToken cancellationToken = default)
    {
        // Only the internal id and project id are projected, since both later queries key on them
        // and nothing else is needed.
        var spec = await _dbContext.ApiSpecifications
            .AsNoTracking()
            .Where(s => s.PublicId == specPublicId && !s.IsDeleted)
            .Select(s => new { s.Id, s.ProjectId })
            .FirstOrDefaultAsync(cancellationToken);

        // The spec's row is the only manifesting the public id this method
        // was handed; without a row there's no parent to scope against.
        if (spec is null)
        {
            return null;
        }

        // Spec ownership lives outside the ApiDesign DbContext — through the
        // Project's tenant. A null result here means the project was deleted
        // or doesn't belong to this org even though the spec does.
        var projectPublicId = await _projectsDbContext.Projects
            .AsNoTracking()
            .Where(p => p.Id == spec.ProjectId && p.OrganizationId == organizationId && !p.IsDeleted)
            .Select(p => p.PublicId)
            .FirstOrDefaultAsync(cancellationToken);

        // FirstOrDefaultAsync over a projected Guid yields Guid.Empty when no row matches, so
        // Empty stands for "no visible project" rather than a real id.
        if (projectPublicId == Guid.Empty)
        {
            return null;
        }

        // Drafts and Published are both candidates: the latest by CreatedAt
        // wins, regardless of status, so a fresh draft supersedes an older
        // published version.
        var versionPublicId = await _dbContext.SpecVersions
            .AsNoTracking()
            .Where(v => v.ApiSpecificationId == spec.Id && !v.IsDeleted
                && (v.Status == VersionStatus.Draft || v.Status == VersionStatus.Published))
            .OrderByDescending(v => v.CreatedAt)
            .Select(v => v.PublicId)
            .FirstOrDefaultAsync(cancellationToken);

        // Same sentinel: Guid.Empty means no non-deleted Draft or Published version exists, so the
        // spec resolves to nothing even though its project is visible.
        if (versionPublicId == Guid.Empty)
        {
            return null;
        }

        // Both ids are non-empty here; a null result is the only way any of the three misses is
        // reported.
        return (projectPublicId, versionPublicId);
    }

    /// <summary>
    /// Resolves a spec's internal id and a spec version's internal id to the
    /// spec, host-project and version public ids, verifying that the project
    /// is visible to the caller's organization. Returns null when no version
    /// id is given, the spec doesn't exist or is soft-deleted, the project no
    /// longer resolves for this organization, or the version doesn't exist.
    /// </summary>
    public async Task<(Guid SpecPublicId, Guid ProjectPublicId, Guid SpecVersionPublicId)?> ResolveSpecParentsAsync(
        long apiSpecificationId,
        long? specVersionId,
        long organizationId,
        CancellationToken cancellationToken = default)
    {
        // A missing version id ends the lookup before any query runs, so callers without a version
        // never reach the database.
        if (!specVersionId.HasValue)
        {
            return null;
        }

        // Lookup is by internal id here, unlike the public-id entry point, but the same
        // soft-delete filter applies before the tenant check.
        var spec = await _dbContext.ApiSpecifications
            .AsNoTracking()
            .Where(s => s.Id == apiSpecificationId && !s.IsDeleted)
            .Select(s => new { s.PublicId, s.ProjectId })
            .FirstOrDefaultAsync(cancellationToken);

        if (spec is null)
        {
            return null;
        }

        // The organization is enforced only through the host project; the spec row carries no
        // tenant of its own to compare against.
        var projectPublicId = await _projectsDbContext.Projects
            .AsNoTracking()
            .Where(p => p.Id == spec.ProjectId && p.OrganizationId == organizationId && !p.IsDeleted)
            .Select(p => p.PublicId)
            .FirstOrDefaultAsync(cancellationToken);

        if (projectPublicId == Guid.Empty)
        {
            return null;
        }

        var versionPublicId = await _dbContext.SpecVersions
            .AsNoTracking()
            .Where(v => v.Id == specVersionId)
            .Select(v => v.PublicId)
            .FirstOrDefaultAsync(cancellationToken);

        // Guid.Empty comes from FirstOrDefaultAsync when no version row has this id.
        if (versionPublicId == Guid.Empty)
        {
            return null;
        }

        // The spec's public id comes from the first query, so all three ids in the tuple are
        // non-empty.
        return (spec.PublicId, projectPublicId, versionPublicId);
    }
}
