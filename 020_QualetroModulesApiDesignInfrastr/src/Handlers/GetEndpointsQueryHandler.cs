/*
 * Lists the endpoints of one API specification in a project, optionally narrowed to a spec version
 * and a branch, and returns them as DTOs. Each lookup is scoped by the one before it: the project
 * comes from its public id and organization, the spec from that project, and the version from that
 * spec. After the endpoint rows are projected, two batched queries turn the internal folder and
 * version ids into public ids before the DTOs are mapped.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Application.Queries.GetEndpoints;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.Abstractions;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class GetEndpointsQueryHandler(
    ApiDesignDbContext dbContext,
    ProjectsDbContext projectsDbContext)
    : IQueryHandler<GetEndpointsQuery, EndpointListDto>
{
    public async Task<EndpointListDto> Handle(GetEndpointsQuery request, CancellationToken cancellationToken)
    {
        var projectId = await projectsDbContext.RequireProjectIdAsync(request.ProjectPublicId, request.OrganizationId, cancellationToken);
        // The spec must belong to the resolved project, so a spec public id from another project
        // fails with SPEC_NOT_FOUND.
        var spec = await dbContext.ApiSpecifications
            .AsNoTracking()
            .Where(s => s.PublicId == request.SpecPublicId && s.ProjectId == projectId)
            .Select(s => new { s.Id })
            .FirstOrDefaultAsync(cancellationToken);
        if (spec is null)
            throw new NotFoundException("API Specification not found.", "SPEC_NOT_FOUND");

        long? versionId = null;
        if (request.VersionPublicId is Guid versionPublicId)
        {
            // The version must belong to this spec; a version of a different spec gives
            // VERSION_NOT_FOUND.
            var version = await dbContext.SpecVersions
                .AsNoTracking()
                .Where(v => v.PublicId == versionPublicId && v.ApiSpecificationId == spec.Id)
                .Select(v => new { v.Id })
                .FirstOrDefaultAsync(cancellationToken);
            if (version is null)
                throw new NotFoundException("Version not found.", "VERSION_NOT_FOUND");
            versionId = version.Id;
        }

        // The branch resolver may return no id, and then no explicit branch condition is added
        // below.
        var branchId = await SpecBranchResolver.ResolveBranchIdAsync(dbContext, request.BranchPublicId, versionId, spec.Id, cancellationToken);

        var query = dbContext.Endpoints
            .AsNoTracking()
            .Where(e => e.ApiSpecificationId == spec.Id);

        // The named "Branch" query filter is switched off here and replaced by an exact match on
        // the resolved branch.
        if (branchId.HasValue)
            query = query.IgnoreQueryFilters(["Branch"]).Where(e => e.BranchId == branchId.Value);
        if (versionId.HasValue)
            query = query.Where(e => e.SpecVersionId == versionId.Value);

        // Path and then Method break ties between endpoints with the same SortOrder.
        var rows = await query
            .OrderBy(e => e.SortOrder)
            .ThenBy(e => e.Path)
            .ThenBy(e => e.Method)
            .Select(EndpointDtoMapper.RowProjection)
            .ToListAsync(cancellationToken);

        var folderIds = rows.Where(e => e.FolderId.HasValue).Select(e => e.FolderId!.Value).Distinct().ToList();
        // The query is skipped when no row has a folder, and it ignores the Branch filter, so a
        // folder id resolves whatever branch it is on.
        var folderIdToPublicId = folderIds.Count > 0
            ? await dbContext.Folders
                .AsNoTracking()
                .IgnoreQueryFilters(["Branch"])
                .Where(f => folderIds.Contains(f.Id))
                .ToDictionaryAsync(f => ((Entity)f).Id, f => ((Entity)f).PublicId, cancellationToken)
            : new Dictionary<long, Guid>();
        var versionIds = rows.Where(e => e.SpecVersionId.HasValue).Select(e => e.SpecVersionId!.Value).Distinct().ToList();
        var versionIdToPublicId = versionIds.Count > 0
            ? await dbContext.SpecVersions.AsNoTracking().Where(v => versionIds.Contains(v.Id))
                .ToDictionaryAsync(v => ((Entity)v).Id, v => ((Entity)v).PublicId, cancellationToken)
            : new Dictionary<long, Guid>();
        var map = rows.Select(e =>
        {
            // An id missing from the lookup becomes a null public id rather than an error.
            var folderPublicId = e.FolderId.HasValue && folderIdToPublicId.TryGetValue(e.FolderId.Value, out var fp) ? fp : (Guid?)null;
            var versionPublicId = e.SpecVersionId.HasValue && versionIdToPublicId.TryGetValue(e.SpecVersionId.Value, out var vp) ? vp : (Guid?)null;
            return EndpointDtoMapper.ToDto(e, folderPublicId, versionPublicId);
        }).ToList();

        // The count is the full list length, since no paging is applied.
        return new EndpointListDto(map, map.Count);
    }
}
