/*
 * Lists a project's shared responses: it turns the project's public id and organization into the
 * internal project id, finds a non-deleted component library for that project, and returns that
 * library's non-deleted shared responses sorted by name, together with their count. Both queries
 * read without change tracking.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Application.Queries.GetSharedResponses;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class GetSharedResponsesQueryHandler : IQueryHandler<GetSharedResponsesQuery, SharedResponseListDto>
{
    private readonly ApiDesignDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;

    public GetSharedResponsesQueryHandler(ApiDesignDbContext dbContext, ProjectsDbContext projectsDbContext)
        => (_dbContext, _projectsDbContext) = (dbContext, projectsDbContext);

    public async Task<SharedResponseListDto> Handle(GetSharedResponsesQuery request, CancellationToken cancellationToken)
    {
        var projectId = await _projectsDbContext.RequireProjectIdAsync(request.ProjectPublicId, request.OrganizationId, cancellationToken);

        // Only the library id is selected, and with no ordering, any one match is taken if several
        // non-deleted libraries exist.
        var library = await _dbContext.ComponentLibraries.AsNoTracking()
            .Where(cl => cl.ProjectId == projectId && !cl.IsDeleted)
            .Select(cl => new { cl.Id })
            .FirstOrDefaultAsync(cancellationToken);

        // A project without a library gets an empty list with count 0, not an error.
        if (library == null)
            return new SharedResponseListDto([], 0);

        var items = await _dbContext.SharedResponses.AsNoTracking()
            .Where(r => r.ComponentLibraryId == library.Id && !r.IsDeleted)
            .OrderBy(r => r.Name)
            .Select(r => new SharedResponseDto(
                r.PublicId, r.Name, r.Description, r.ContentType, r.Version,
                r.CreatedAt, r.ModifiedAt, Convert.ToBase64String(r.RowVersion)))
            .ToListAsync(cancellationToken);

        // The count is the length of the full list, since no paging is applied.
        return new SharedResponseListDto(items, items.Count);
    }
}
