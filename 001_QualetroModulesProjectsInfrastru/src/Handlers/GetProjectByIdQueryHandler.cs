/*
 * Answers a request for one project's details. It first runs the access check through the
 * authorization service. It then builds the project and its environments into a ProjectDetailDto
 * in a single database query that skips soft-deleted projects. If no row matches, it throws a
 * not-found error.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Projects.Application.Queries.GetProjectById;
using Qualetro.Modules.Projects.Contracts.Dtos;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Projects.Infrastructure.Handlers;

public class GetProjectByIdQueryHandler : IQueryHandler<GetProjectByIdQuery, ProjectDetailDto>
{
    private readonly ProjectsDbContext _dbContext;
    private readonly IResourceAuthorizationService _authService;

    public GetProjectByIdQueryHandler(ProjectsDbContext dbContext, IResourceAuthorizationService authService)
    {
        _dbContext = dbContext;
        _authService = authService;
    }

    public async Task<ProjectDetailDto> Handle(GetProjectByIdQuery request, CancellationToken cancellationToken)
    {
        // The access check runs before the lookup, so a caller without access is stopped before
        // any project data is read.
        await _authService.EnsureCanAccessProjectAsync(request.ProjectPublicId, cancellationToken);

        // AsNoTracking with Select builds the DTO inside the query, so no entities are tracked by
        // the context. The environment list, sorted by Type, and each environment's variable count
        // come from this same query.
        var project = await _dbContext.Projects
            .AsNoTracking()
            .Where(p => p.PublicId == request.ProjectPublicId && !p.IsDeleted)
            .Select(p => new ProjectDetailDto(
                p.PublicId,
                p.Name,
                p.Slug,
                p.Description,
                p.CreatedAt,
                p.ModifiedAt,
                p.Environments
                    .OrderBy(e => e.Type)
                    .Select(e => new EnvironmentDto(
                        e.PublicId,
                        e.Name,
                        e.Type,
                        e.BaseUrl,
                        e.CreatedAt,
                        e.Variables.Count,
                        e.FreezesVersion,
                        e.IsDocsSource,
                        e.IsMockSource,
                        e.IsReadOnly))
                    .ToList(),
                p.IsLocked,
                p.LockedReason))
            .FirstOrDefaultAsync(cancellationToken);

        // FirstOrDefaultAsync yields null both for an unknown id and for a soft-deleted project,
        // and both map to the same PROJECT_NOT_FOUND error.
        return project ?? throw new NotFoundException("Project not found.", "PROJECT_NOT_FOUND");
    }
}
