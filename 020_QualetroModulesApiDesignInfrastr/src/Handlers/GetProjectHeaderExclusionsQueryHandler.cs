/*
 * Returns one project's response header exclusions. It first turns the project's public id into
 * its internal id through the projects context. It then reads the exclusion rows for that id from
 * the API design context. Each row becomes a DTO that carries its header component's public id and
 * name.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Application.Queries.GetProjectHeaderExclusions;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class GetProjectHeaderExclusionsQueryHandler : IQueryHandler<GetProjectHeaderExclusionsQuery, HeaderExclusionListDto>
{
    private readonly ApiDesignDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;
    
    public GetProjectHeaderExclusionsQueryHandler(ApiDesignDbContext dbContext, ProjectsDbContext projectsDbContext)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
    }
    
    public async Task<HeaderExclusionListDto> Handle(GetProjectHeaderExclusionsQuery request, CancellationToken cancellationToken)
    {
        // Exclusion rows are filtered by the internal project id, so the public id must be turned
        // into that id first.
        var projectId = await _projectsDbContext.RequireProjectIdAsync(request.ProjectPublicId, cancellationToken);
        
        var exclusions = await _dbContext.ResponseHeaderExclusions
            .Where(e => e.ProjectId == projectId)
            .Include(e => e.HeaderComponent)
            .Select(e => new HeaderExclusionDto(
                e.PublicId,
                e.HeaderComponent.PublicId,
                e.HeaderComponent.Name,
                e.Reason))
            .ToListAsync(cancellationToken);
        
        // The count is the size of the list just read, so a project with no exclusions gives an
        // empty list and zero.
        return new HeaderExclusionListDto(exclusions, exclusions.Count);
    }
}
