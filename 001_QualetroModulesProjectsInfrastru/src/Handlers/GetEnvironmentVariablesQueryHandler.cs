/*
 * Returns the variables of one environment in a project. It first checks access to the project,
 * then hands the lookup to the projects module, passing through the flags for secrets and the
 * injected base URL. When the module returns nothing, a single database check decides which
 * not-found error to throw.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Projects.Application.Queries.GetEnvironmentVariables;
using Qualetro.Modules.Projects.Contracts;
using Qualetro.Modules.Projects.Contracts.Dtos;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Projects.Infrastructure.Handlers;

public class GetEnvironmentVariablesQueryHandler : IQueryHandler<GetEnvironmentVariablesQuery, IReadOnlyList<EnvironmentVariableDto>>
{
    private readonly ProjectsDbContext _dbContext;
    private readonly IResourceAuthorizationService _authService;
    private readonly IProjectsModule _projectsModule;

    public GetEnvironmentVariablesQueryHandler(
        ProjectsDbContext dbContext,
        IResourceAuthorizationService authService,
        IProjectsModule projectsModule)
    {
        _dbContext = dbContext;
        _authService = authService;
        _projectsModule = projectsModule;
    }

    public async Task<IReadOnlyList<EnvironmentVariableDto>> Handle(GetEnvironmentVariablesQuery request, CancellationToken cancellationToken)
    {
        // Access is checked first, and the lookups below run only after this call completes.
        await _authService.EnsureCanAccessProjectAsync(request.ProjectPublicId, cancellationToken);

        var vars = await _projectsModule.GetEnvironmentVariablesInProjectAsync(
            request.ProjectPublicId,
            request.EnvironmentPublicId,
            request.IncludeSecrets,
            request.InjectBaseUrl,
            cancellationToken);

        // A null result covers both a missing project and a missing environment. Checking whether
        // a non-deleted project exists tells the two apart: if the project is live, the
        // environment is the missing part.
        if (vars is null)
        {
            var projectExists = await _dbContext.Projects.AsNoTracking()
                .AnyAsync(p => p.PublicId == request.ProjectPublicId && !p.IsDeleted, cancellationToken);

            throw projectExists
                ? new NotFoundException("Environment not found.", "ENVIRONMENT_NOT_FOUND")
                : new NotFoundException("Project not found.", "PROJECT_NOT_FOUND");
        }

        return vars;
    }
}
