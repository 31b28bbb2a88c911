/*
 * Returns the details of one API specification in a project. Handle checks the caller's access to
 * the project, resolves the project's internal id from its public id, then reads the specification
 * in that project. Only the needed columns are read, without change tracking. The result is mapped
 * to the DTO, with the row version given as Base64 text.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Application.Queries.GetApiSpecById;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.Abstractions;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class GetApiSpecByIdQueryHandler(
    ApiDesignDbContext dbContext,
    ProjectsDbContext projectsDbContext,
    IResourceAuthorizationService authService)
    : IQueryHandler<GetApiSpecByIdQuery, ApiSpecDetailDto>
{
    public async Task<ApiSpecDetailDto> Handle(GetApiSpecByIdQuery request, CancellationToken cancellationToken)
    {
        // The access check runs before any data is read.
        await authService.EnsureCanAccessProjectAsync(request.ProjectPublicId, cancellationToken);

        var projectId = await projectsDbContext.RequireProjectIdAsync(request.ProjectPublicId, cancellationToken);

        // Filtering on the project id means a specification id from another project is not
        // matched. Rows flagged as deleted are skipped too.
        var spec = await dbContext.ApiSpecifications
            .AsNoTracking()
            .Where(s => s.PublicId == request.SpecPublicId
                     && s.ProjectId == projectId
                     && !s.IsDeleted)
            .Select(s => new
            {
                s.PublicId,
                s.Name,
                s.Version,
                s.OpenApiVersion,
                s.Description,
                s.BasePath,
                s.ServerUrl,
                s.ContactEmail,
                s.LicenseIdentifier,
                s.Format,
                s.CreatedAt,
                s.ModifiedAt,
                s.RowVersion
            })
            .FirstOrDefaultAsync(cancellationToken);

        // Null covers a missing id, a deleted specification or one in another project alike.
        if (spec is null)
            throw new NotFoundException("Specification not found.", "SPEC_NOT_FOUND");

        // The binary row version becomes a Base64 string.
        return new ApiSpecDetailDto(
            spec.PublicId,
            spec.Name,
            spec.Version,
            spec.OpenApiVersion,
            spec.Description,
            spec.BasePath,
            spec.ServerUrl,
            spec.ContactEmail,
            spec.LicenseIdentifier,
            spec.Format,
            spec.CreatedAt,
            spec.ModifiedAt,
            Convert.ToBase64String(spec.RowVersion));
    }
}
