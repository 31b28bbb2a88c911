/*
 * Lists a project's project-level, non-deleted header policies in ascending Priority order. The
 * project's internal id is resolved through the projects context first, and that id then filters
 * policies in the API design context. The database computes the scope and header counts. Rows are
 * then mapped in memory to DTOs and returned with their count.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Domain.Enums;
using Qualetro.Modules.ApiDesign.Application.Queries.GetProjectHeaderPolicies;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class GetProjectHeaderPoliciesQueryHandler : IQueryHandler<GetProjectHeaderPoliciesQuery, HeaderPolicyListDto>
{
    private readonly ApiDesignDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;

    public GetProjectHeaderPoliciesQueryHandler(ApiDesignDbContext dbContext, ProjectsDbContext projectsDbContext)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
    }

    public async Task<HeaderPolicyListDto> Handle(GetProjectHeaderPoliciesQuery request, CancellationToken cancellationToken)
    {
        // Policy rows are filtered by this resolved internal id, not by the public id in the
        // request.
        var projectId = await _projectsDbContext.RequireProjectIdAsync(
            request.ProjectPublicId, request.OrganizationId, cancellationToken);

        var rows = await _dbContext.HeaderPolicies
            .AsNoTracking()
            .Where(h => h.ProjectId == projectId && h.Level == HeaderPolicyLevel.Project && !h.IsDeleted)
            .OrderBy(h => h.Priority)
            .Select(h => new
            {
                h.PublicId,
                h.Name,
                h.Description,
                h.Priority,
                h.IsEnabled,
                ScopeCount = h.Scopes.Count,
                HeaderCount = h.Headers.Count,
                h.CreatedAt,
                h.ModifiedAt,
                h.RowVersion
            })
            .ToListAsync(cancellationToken);

        // This mapping runs after ToListAsync, so Convert.ToBase64String encodes RowVersion in
        // memory.
        var dtos = rows.Select(h => new HeaderPolicyDto(
                h.PublicId,
                h.Name,
                h.Description,
                h.Priority,
                h.IsEnabled,
                h.ScopeCount,
                h.HeaderCount,
                h.CreatedAt,
                h.ModifiedAt,
                Convert.ToBase64String(h.RowVersion)))
            .ToList();

        // The count is the number of rows returned, since no paging is applied.
        return new HeaderPolicyListDto(dtos, dtos.Count);
    }
}
