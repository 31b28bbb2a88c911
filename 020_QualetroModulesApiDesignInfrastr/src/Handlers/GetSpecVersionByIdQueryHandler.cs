/*
 * Returns one API specification version's details by resolving three public identifiers in a
 * chain: the project, then the specification within it, then the version within that
 * specification. Each lookup scopes the next, so a version whose specification sits in another
 * project is reported as not found. Reads skip change tracking and select only the needed columns.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Application.Queries.GetSpecVersionById;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class GetSpecVersionByIdQueryHandler
    : IQueryHandler<GetSpecVersionByIdQuery, SpecVersionDetailDto>
{
    private readonly ApiDesignDbContext _dbContext;
    /// <summary>
    /// A second context, used only to turn the project's public id into its internal key.
    /// </summary>
    private readonly ProjectsDbContext _projectsDbContext;

    public GetSpecVersionByIdQueryHandler(ApiDesignDbContext dbContext, ProjectsDbContext projectsDbContext)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
    }

    public async Task<SpecVersionDetailDto> Handle(
        GetSpecVersionByIdQuery request, CancellationToken cancellationToken)
    {
        var projectId = await _projectsDbContext.RequireProjectIdAsync(
            request.ProjectPublicId, cancellationToken);

        // Only the internal key is selected, since it serves solely to scope the version lookup;
        // no match throws SPEC_NOT_FOUND before the version is queried.
        var spec = await _dbContext.ApiSpecifications.AsNoTracking()
            .Where(s => s.PublicId == request.SpecPublicId && s.ProjectId == projectId)
            .Select(s => new { s.Id })
            .FirstOrDefaultAsync(cancellationToken)
            ?? throw new NotFoundException("Specification not found.", "SPEC_NOT_FOUND");

        // Matching on the owning specification's key as well keeps a real version id from a
        // different specification from being returned.
        var version = await _dbContext.SpecVersions.AsNoTracking()
            .Where(v => v.PublicId == request.VersionPublicId && v.ApiSpecificationId == spec.Id)
            .Select(v => new
            {
                v.PublicId,
                v.VersionNumber,
                v.Status,
                v.ReleaseNotes,
                v.Changelog,
                v.CreatedAt,
                v.ModifiedAt,
                v.PublishedAt,
                v.DeprecatedAt,
                v.PublishTarget,
                v.Alias,
                v.SunsetAt,
                v.RowVersion
            })
            .FirstOrDefaultAsync(cancellationToken)
            ?? throw new NotFoundException("Version not found.", "VERSION_NOT_FOUND");

        // The row version bytes go out as Base64 text; for example, eight bytes become a
        // twelve-character string.
        return new SpecVersionDetailDto(
            version.PublicId,
            version.VersionNumber,
            version.Status,
            version.ReleaseNotes,
            version.Changelog,
            version.CreatedAt,
            version.ModifiedAt,
            version.PublishedAt,
            version.DeprecatedAt,
            version.PublishTarget,
            version.Alias,
            version.SunsetAt,
            Convert.ToBase64String(version.RowVersion));
    }
}
