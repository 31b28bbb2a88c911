/*
 * Returns the details of one shared response, scoped to an organization and a project. The
 * project's public id is resolved first, then the project's non-deleted component library, then
 * the non-deleted response with the requested public id inside that library. Each lookup that
 * finds nothing throws NotFoundException with its own code. The result adds a usage count and the
 * row version as Base64 text.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Application.Queries.GetSharedResponseById;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class GetSharedResponseByIdQueryHandler(ApiDesignDbContext dbContext, ProjectsDbContext projectsDbContext)
    : IQueryHandler<GetSharedResponseByIdQuery, SharedResponseDetailDto>
{
    public async Task<SharedResponseDetailDto> Handle(GetSharedResponseByIdQuery request, CancellationToken cancellationToken)
    {
        var projectId = await projectsDbContext.RequireProjectIdAsync(
            request.ProjectPublicId, request.OrganizationId, cancellationToken);

        // Only the library Id is selected, since that is all the next query needs. If all of the
        // project's libraries are deleted, the call ends with LIBRARY_NOT_FOUND.
        var library = await dbContext.ComponentLibraries
            .AsNoTracking()
            .Where(cl => cl.ProjectId == projectId && !cl.IsDeleted)
            .Select(cl => new { cl.Id })
            .FirstOrDefaultAsync(cancellationToken)
            ?? throw new NotFoundException("Component library not found.", "LIBRARY_NOT_FOUND");

        // Filtering by library.Id means a response public id that belongs to another project's
        // library does not match.
        var response = await dbContext.SharedResponses
            .AsNoTracking()
            .FirstOrDefaultAsync(r =>
                r.PublicId == request.SharedResponsePublicId &&
                r.ComponentLibraryId == library.Id &&
                !r.IsDeleted, cancellationToken)
            ?? throw new NotFoundException("Shared response not found.", "SHARED_RESPONSE_NOT_FOUND");

        // The count is worked out on every call, so a response with no usages reports zero.
        var usageCount = await dbContext.SharedComponentUsages
            .CountAsync(u => u.SharedResponseId == response.Id, cancellationToken);

        return new SharedResponseDetailDto(
            response.PublicId,
            response.Name,
            response.Description,
            response.ContentType,
            response.SchemaJson,
            response.Headers,
            response.Example,
            response.Version,
            usageCount,
            response.CreatedAt,
            response.ModifiedAt,
            Convert.ToBase64String(response.RowVersion));
    }
}
