using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Domain.Enums;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

/// <summary>
/// Resolves the version of a specification that edits go to: its newest non-deleted version,
/// which must still be in Draft or Review. Published and deprecated versions are immutable.
/// </summary>
internal static class SpecVersionMustBeMutableHelper
{
    /// <summary>
    /// Returns the tracked mutable version of <paramref name="specId"/>. Throws NotFound when the
    /// specification's project is not live in the organization or the specification has no
    /// version, and Conflict when its newest version is published or deprecated.
    /// </summary>
    public static async Task<SpecVersion> GetMutableSpecVersionAsync(
        ApiDesignDbContext dbContext,
        ProjectsDbContext projectsDbContext,
        long specId,
        long organizationId,
        CancellationToken cancellationToken)
    {
        var projectId = await dbContext.ApiSpecifications
            .Where(s => s.Id == specId && !s.IsDeleted)
            .Select(s => (long?)s.ProjectId)
            .FirstOrDefaultAsync(cancellationToken);

        var projectIsLive = projectId.HasValue && await projectsDbContext.Projects
            .AnyAsync(p => p.Id == projectId.Value && p.OrganizationId == organizationId && !p.IsDeleted, cancellationToken);
        if (!projectIsLive)
            throw new NotFoundException("API specification not found.", "SPEC_NOT_FOUND");

        var version = await dbContext.SpecVersions
            .Where(v => v.ApiSpecificationId == specId && !v.IsDeleted)
            .OrderByDescending(v => v.CreatedAt)
            .ThenByDescending(v => v.Id)
            .FirstOrDefaultAsync(cancellationToken)
            ?? throw new NotFoundException("Spec version not found.", "VERSION_NOT_FOUND");

        if (version.Status is not (VersionStatus.Draft or VersionStatus.Review))
            throw new ConflictException(
                "The current version is published or deprecated and cannot be edited.",
                "VERSION_IMMUTABLE");

        return version;
    }
}
