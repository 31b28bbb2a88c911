/*
 * Lists the documented versions of one API in three queries run in order. Project ids for the
 * organization come first from the projects context and then narrow the slug lookup in the API
 * design context. The specification's id then selects its versions. A missing organization scope
 * and an unknown slug both end in the same not-found exception.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Application.Queries.GetAuthenticatedVersions;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.ApiDesign.Domain.Enums;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

/// <summary>
/// Lists an API's versions that have hosted documentation (internal or public, not export-only) for
/// an organization; the API is found by its public slug within the organization's non-deleted projects.
/// </summary>
public class GetAuthenticatedVersionsQueryHandler : IQueryHandler<GetAuthenticatedVersionsQuery, PublicVersionListDto>
{
    private readonly ApiDesignDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;

    public GetAuthenticatedVersionsQueryHandler(ApiDesignDbContext dbContext, ProjectsDbContext projectsDbContext)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
    }

    public async Task<PublicVersionListDto> Handle(GetAuthenticatedVersionsQuery request, CancellationToken cancellationToken)
    {
        // The ids are loaded into a list because they come from a separate context, and they are
        // then passed into the specification query through Contains.
        var orgProjectIds = await _projectsDbContext.Projects
            .AsNoTracking()
            .Where(p => p.OrganizationId == request.OrganizationId && !p.IsDeleted)
            .Select(p => p.Id)
            .ToListAsync(cancellationToken);

        // With no live projects there is nothing to search, so this throws the same message and
        // code as an unknown slug.
        if (orgProjectIds.Count == 0)
        {
            throw new NotFoundException("API not found.", "SLUG_NOT_FOUND");
        }

        var spec = await _dbContext.ApiSpecifications
            .AsNoTracking()
            .Where(s => s.PublicSlug == request.PublicSlug && orgProjectIds.Contains(s.ProjectId) && !s.IsDeleted)
            .Select(s => new { s.Id })
            .FirstOrDefaultAsync(cancellationToken);

        if (spec == null)
        {
            throw new NotFoundException("API not found.", "SLUG_NOT_FOUND");
        }

        // Versions are sorted newest first. A null PublishedAt is replaced with the current UTC
        // time only in the projection, after sorting.
        var versions = await _dbContext.SpecVersions
            .AsNoTracking()
            .Where(v => v.ApiSpecificationId == spec.Id &&
                        (v.Status == VersionStatus.Published || v.Status == VersionStatus.Deprecated) &&
                        v.PublishTarget != null &&
                        v.PublishTarget != PublishTarget.ExportOnly)
            .OrderByDescending(v => v.PublishedAt)
            .Select(v => new
            {
                VersionNumber = v.VersionNumber,
                Status = v.Status.ToString(),
                PublishedAt = v.PublishedAt ?? DateTime.UtcNow,
                v.PublishTarget
            })
            .ToListAsync(cancellationToken);

        // Since the list is newest first, this picks the newest Published entry and skips
        // Deprecated ones. For example, [2.0 Deprecated, 1.5 Published, 1.0 Published] gives 1.5.
        var latestPublishedVersion = versions.FirstOrDefault(v => v.Status == "Published");

        // Only the entry matching that version number and Published status gets the latest flag,
        // and the last two values are always null.
        return new PublicVersionListDto(
            versions.Select(v => new PublicVersionDto(
                v.VersionNumber,
                v.Status,
                v.PublishedAt,
                latestPublishedVersion != null && v.VersionNumber == latestPublishedVersion.VersionNumber && v.Status == "Published",
                null,
                null)).ToList());
    }
}
