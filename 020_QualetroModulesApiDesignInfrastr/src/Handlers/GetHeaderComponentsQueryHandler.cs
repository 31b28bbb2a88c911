/*
 * Returns the non-deleted request-header components of one API specification, ordered by name,
 * after resolving the project, the specification and an optional version from their public ids.
 * Each lookup is scoped by the id found in the step before it, so a specification or version
 * outside the caller's project ends in a NotFoundException. Rows are projected in SQL and turned
 * into DTOs in memory.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Application.Queries.GetHeaderComponents;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

/// <summary>
/// Handles the retrieval of all reusable request-header components for an API specification,
/// optionally filtered to a specific spec version. Returned ordered by name to guarantee a stable,
/// deterministic response regardless of DB storage order.
/// </summary>
public class GetHeaderComponentsQueryHandler(
    ApiDesignDbContext dbContext,
    ProjectsDbContext projectsDbContext
) : IQueryHandler<GetHeaderComponentsQuery, HeaderComponentListDto>
{
    public async Task<HeaderComponentListDto> Handle(
        GetHeaderComponentsQuery request, CancellationToken cancellationToken)
    {
        // This project id, resolved from the public id within the organization, is what ties the
        // spec lookup to the caller's scope.
        var projectId = await projectsDbContext.RequireProjectIdAsync(request.ProjectPublicId, request.OrganizationId, cancellationToken);

        // Matching both public id and project id means a spec from another project is reported the
        // same way as a missing one.
        var spec = await dbContext.ApiSpecifications
            .AsNoTracking()
            .Where(s => s.PublicId == request.SpecPublicId && s.ProjectId == projectId)
            .Select(s => new { s.Id })
            .FirstOrDefaultAsync(cancellationToken);

        if (spec is null)
            throw new NotFoundException("API Specification not found.", "SPEC_NOT_FOUND");

        long? versionId = null;
        // Without a version id the version filter is skipped, and components from every version of
        // the spec are returned.
        if (request.VersionPublicId is not null)
        {
            var version = await dbContext.SpecVersions
                .AsNoTracking()
                .Where(v => v.PublicId == request.VersionPublicId.Value && v.ApiSpecificationId == spec.Id)
                .Select(v => new { v.Id })
                .FirstOrDefaultAsync(cancellationToken);

            if (version is null)
                throw new NotFoundException("Version not found.", "VERSION_NOT_FOUND");

            versionId = version.Id;
        }

        var query = dbContext.HeaderComponents
            .AsNoTracking()
            .Where(h => h.ApiSpecificationId == spec.Id && !h.IsDeleted);

        if (versionId.HasValue)
        {
            query = query.Where(h => h.SpecVersionId == versionId.Value);
        }

        // Only the listed columns are fetched, and the ordering by Name runs in the database
        // before materialization.
        var components = await query
            .OrderBy(h => h.Name)
            .Select(h => new
            {
                h.PublicId,
                h.Name,
                h.Required,
                h.Description,
                h.SchemaType,
                h.CreatedAt,
                h.ModifiedAt,
                h.IsDeprecated,
                h.RowVersion
            })
            .ToListAsync(cancellationToken);

        // SchemaType becomes its lowercase enum name and RowVersion becomes Base64 text; both
        // conversions run in memory after ToListAsync.
        var items = components.Select(h => new HeaderComponentDto(
            h.PublicId,
            h.Name,
            h.Required,
            h.Description,
            h.SchemaType.ToString().ToLowerInvariant(),
            h.CreatedAt,
            h.ModifiedAt,
            h.IsDeprecated,
            Convert.ToBase64String(h.RowVersion)
        )).ToList();

        // The count equals the number of items returned, since no paging is applied.
        return new HeaderComponentListDto(items, items.Count);
    }
}
