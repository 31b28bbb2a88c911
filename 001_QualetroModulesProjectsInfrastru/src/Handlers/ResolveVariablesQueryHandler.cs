/*
 * Resolves the variable set for one environment of a project. The access check runs first; then
 * the project is looked up by public id, skipping soft-deleted ones. Next the environment is
 * looked up by public id, but only inside that project. The internal ids of both, plus the
 * requesting user id, are then passed to the variable resolution service, which builds the result.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Projects.Application.Queries.ResolveVariables;
using Qualetro.Modules.Projects.Application.Services;
using Qualetro.Modules.Projects.Contracts.Dtos;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Projects.Infrastructure.Handlers;

public class ResolveVariablesQueryHandler
    : IQueryHandler<ResolveVariablesQuery, ResolvedVariableSetDto>
{
    private readonly ProjectsDbContext _dbContext;
    private readonly IVariableResolutionService _resolutionService;
    private readonly IResourceAuthorizationService _authService;

    public ResolveVariablesQueryHandler(
        ProjectsDbContext dbContext,
        IVariableResolutionService resolutionService,
        IResourceAuthorizationService authService)
    {
        _dbContext = dbContext;
        _resolutionService = resolutionService;
        _authService = authService;
    }

    public async Task<ResolvedVariableSetDto> Handle(
        ResolveVariablesQuery request, CancellationToken cancellationToken)
    {
        // This check comes before any lookup, so a caller without access gets whatever this
        // service raises instead of a not-found error.
        await _authService.EnsureCanAccessProjectAsync(request.ProjectPublicId, cancellationToken);

        // A project with IsDeleted set is treated the same as a missing one and throws
        // PROJECT_NOT_FOUND.
        var project = await _dbContext.Projects
            .AsNoTracking()
            .FirstOrDefaultAsync(
                p => p.PublicId == request.ProjectPublicId && !p.IsDeleted, cancellationToken)
            ?? throw new NotFoundException("Project not found.", "PROJECT_NOT_FOUND");

        // The filter on project.Id means an environment public id from another project gives
        // ENVIRONMENT_NOT_FOUND.
        var environment = await _dbContext.Environments
            .AsNoTracking()
            .FirstOrDefaultAsync(
                e => e.PublicId == request.EnvironmentPublicId && e.ProjectId == project.Id, cancellationToken)
            ?? throw new NotFoundException("Environment not found.", "ENVIRONMENT_NOT_FOUND");

        // Only internal ids are passed on; the resolution call's remaining optional arguments keep
        // their defaults.
        return await _resolutionService.ResolveAsync(
            project.Id, environment.Id, request.UserId, cancellationToken: cancellationToken);
    }
}
