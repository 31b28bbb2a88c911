/*
 * Deletes one environment of a project: it checks edit rights, resolves the non-deleted project by
 * public id, finds the environment inside that project and removes it in one save.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Projects.Application.Commands.DeleteEnvironment;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Projects.Infrastructure.Handlers;

public class DeleteEnvironmentCommandHandler : ICommandHandler<DeleteEnvironmentCommand>
{
    private readonly ProjectsDbContext _dbContext;
    private readonly IResourceAuthorizationService _authService;

    public DeleteEnvironmentCommandHandler(ProjectsDbContext dbContext, IResourceAuthorizationService authService)
    {
        _dbContext = dbContext;
        _authService = authService;
    }

    public async Task Handle(DeleteEnvironmentCommand request, CancellationToken cancellationToken)
    {
        // This check runs before any lookup, so a refused caller learns nothing about whether the
        // project or environment exists.
        await _authService.EnsureCanEditProjectAsync(request.ProjectPublicId, cancellationToken);

        var project = await _dbContext.Projects.FirstOrDefaultAsync(p => p.PublicId == request.ProjectPublicId && !p.IsDeleted, cancellationToken)
            ?? throw new NotFoundException("Project not found.", "PROJECT_NOT_FOUND");

        // Matching on ProjectId as well as public id stops an environment of another project from
        // being deleted through this one. Include loads Variables so they are tracked along with
        // the environment when it is removed.
        var environment = await _dbContext.Environments
            .Include(e => e.Variables)
            .FirstOrDefaultAsync(e => e.PublicId == request.EnvironmentPublicId && e.ProjectId == project.Id, cancellationToken)
            ?? throw new NotFoundException("Environment not found.", "ENVIRONMENT_NOT_FOUND");

        _dbContext.Environments.Remove(environment);
        await _dbContext.SaveChangesAsync(cancellationToken);
    }
}
