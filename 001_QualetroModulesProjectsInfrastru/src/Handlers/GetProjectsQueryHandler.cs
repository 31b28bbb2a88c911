/*
 * Returns one page of an organization's projects as read-only DTOs, sorted by name, with each
 * project's environment count computed inside the database query.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Projects.Application.Queries.GetProjects;
using Qualetro.Modules.Projects.Contracts.Dtos;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Projects.Infrastructure.Handlers;

public class GetProjectsQueryHandler : IQueryHandler<GetProjectsQuery, IReadOnlyList<ProjectDto>>
{
    private const int MaxTake = 500;
    private readonly ProjectsDbContext _dbContext;

    public GetProjectsQueryHandler(ProjectsDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public async Task<IReadOnlyList<ProjectDto>> Handle(GetProjectsQuery request, CancellationToken cancellationToken)
    {
        // Ordering by Id after Name keeps page boundaries stable when names repeat. Take is
        // clamped to 1..500, so a request for 0 yields one row and 10000 yields 500; Skip is
        // passed through unchanged.
        return await _dbContext.Projects
            .AsNoTracking()
            .Where(p => p.OrganizationId == request.OrganizationId)
            .OrderBy(p => p.Name)
            .ThenBy(p => p.Id)
            .Skip(request.Skip)
            .Take(Math.Clamp(request.Take, 1, MaxTake))
            .Select(p => new ProjectDto(
                p.PublicId,
                p.Name,
                p.Slug,
                p.Description,
                p.CreatedAt,
                p.ModifiedAt,
                p.Environments.Count,
                p.IsLocked,
                p.LockedReason))
            .ToListAsync(cancellationToken);
    }
}
