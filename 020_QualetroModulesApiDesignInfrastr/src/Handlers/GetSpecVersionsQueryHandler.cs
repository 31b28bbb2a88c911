/*
 * Returns one page of an API specification's versions, newest first, together with the total
 * version count. The project is resolved from the projects database first. The specification is
 * then looked up within that project, and both later version queries reuse its internal key.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Application.Queries.GetSpecVersions;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class GetSpecVersionsQueryHandler(
    ApiDesignDbContext dbContext,
    ProjectsDbContext projectsDbContext) :
    IQueryHandler<GetSpecVersionsQuery, SpecVersionListDto>
{
    public async Task<SpecVersionListDto> Handle(
        GetSpecVersionsQuery request,
        CancellationToken cancellationToken)
    {
        // The project public id and organization id are resolved to the internal project key that
        // scopes the specification lookup.
        var projectId = await projectsDbContext.RequireProjectIdAsync(
            request.ProjectPublicId, request.OrganizationId, cancellationToken);

        // Matching on both public id and project key means a specification from another project is
        // reported as not found.
        var spec = await dbContext.ApiSpecifications
            .AsNoTracking()
            .Where(s => s.PublicId == request.SpecPublicId && s.ProjectId == projectId)
            .Select(s => new { s.Id })
            .FirstOrDefaultAsync(cancellationToken);

        if (spec is null)
            throw new NotFoundException("Specification not found.", "SPEC_NOT_FOUND");

        // Counts all versions regardless of paging. With 35 versions, Skip 20 and Take 10 return
        // items 21 to 30 and totalCount 35.
        var totalCount = await dbContext.SpecVersions
            .AsNoTracking()
            .Where(v => v.ApiSpecificationId == spec.Id)
            .CountAsync(cancellationToken);

        var versions = await dbContext.SpecVersions
            .AsNoTracking()
            .Where(v => v.ApiSpecificationId == spec.Id)
            .OrderByDescending(v => v.CreatedAt)
            .Skip(request.Skip)
            .Take(request.Take)
            .Select(v => new
            {
                v.PublicId,
                v.VersionNumber,
                v.Status,
                v.CreatedAt,
                v.PublishedAt,
                v.PublishTarget,
                v.RowVersion
            })
            .ToListAsync(cancellationToken);

        // RowVersion bytes are sent to the caller as Base64 text.
        return new SpecVersionListDto(
            versions.Select(v => new SpecVersionDto(v.PublicId, v.VersionNumber, v.Status, v.CreatedAt, v.PublishedAt, v.PublishTarget, Convert.ToBase64String(v.RowVersion))).ToList(),
            totalCount);
    }
}
