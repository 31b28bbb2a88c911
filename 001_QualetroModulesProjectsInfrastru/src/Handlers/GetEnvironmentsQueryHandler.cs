/*
 * Lists a project's environments after checking access to the project. The project is resolved by
 * its public id, with soft-deleted projects excluded, and its internal id then filters the
 * environments. Those are projected straight into DTOs and ordered by type.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Projects.Application.Queries.GetEnvironments;
using Qualetro.Modules.Projects.Contracts.Dtos;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Projects.Infrastructure.Handlers;

public class GetEnvironmentsQueryHandler : IQueryHandler<GetEnvironmentsQuery, IReadOnlyList<EnvironmentDto>>
{
    private readonly ProjectsDbContext _dbContext;
    private readonly IResourceAuthorizationService _authService;

    public GetEnvironmentsQueryHandler(ProjectsDbContext dbContext, IResourceAuthorizationService authService)
    {
        _dbContext = dbContext;
        _authService = authService;
    }

    public async Task<IReadOnlyList<EnvironmentDto>> Handle(GetEnvironmentsQuery request, CancellationToken cancellationToken)
    {
        await _authService.EnsureCanAccessProjectAsync(request.ProjectPublicId, cancellationToken);

        var project = await _dbContext.Projects
            .AsNoTracking()
            .FirstOrDefaultAsync(p => p.PublicId == request.ProjectPublicId && !p.IsDeleted, cancellationToken);

        // A soft-deleted project is reported the same way as one that does not exist.
        if (project is null)
        {
            throw new NotFoundException("Project not found.", "PROJECT_NOT_FOUND");
        }

        // The projection runs in the database, so Variables.Count becomes a count in the query
        // rather than a load of the variables. An existing project with no environments returns an
        // empty list.
        return await _dbContext.Environments
            .AsNoTracking()
            .Where(e => e.ProjectId == project.Id)
            .OrderBy(e => e.Type)
            .Select(e => new EnvironmentDto(
                e.PublicId, e.Name, e.Type, e.BaseUrl,
                e.CreatedAt, e.Variables.Count, e.FreezesVersion,
                e.IsDocsSource, e.IsMockSource, e.IsReadOnly))
            .ToListAsync(cancellationToken);
    }
}
