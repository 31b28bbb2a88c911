/*
 * Deletes an environment's auth config after checking that the environment belongs to the caller's
 * project, reading environments from the projects context and removing the config through the
 * testing context.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Modules.Testing.Application.Commands.DeleteEnvironmentAuth;
using Qualetro.Modules.Testing.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Testing.Infrastructure.Handlers;

public class DeleteEnvironmentAuthCommandHandler : ICommandHandler<DeleteEnvironmentAuthCommand>
{
    private readonly TestingDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;

    public DeleteEnvironmentAuthCommandHandler(TestingDbContext dbContext, ProjectsDbContext projectsDbContext)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
    }

    public async Task Handle(DeleteEnvironmentAuthCommand request, CancellationToken cancellationToken)
    {
        var projectId = await _projectsDbContext.RequireProjectIdAsync(request.ProjectPublicId, request.OrganizationId, cancellationToken);
        // The environment must match both its public id and the resolved project id, so an
        // environment from another project is reported as not found; only Id is selected because
        // the config lookup needs nothing else.
        var environment = await _projectsDbContext.Environments
            .Where(e => e.PublicId == request.EnvironmentPublicId && e.ProjectId == projectId)
            .Select(e => new { e.Id })
            .FirstOrDefaultAsync(cancellationToken);

        if (environment == null)
            throw new NotFoundException("Environment not found.", "ENVIRONMENT_NOT_FOUND");

        var config = await _dbContext.EnvironmentAuthConfigs.FirstOrDefaultAsync(e => e.EnvironmentId == environment.Id, cancellationToken);

        // A missing config is not an error: the command then returns without saving, so running it
        // again succeeds quietly.
        if (config != null)
        {
            _dbContext.EnvironmentAuthConfigs.Remove(config);
            await _dbContext.SaveChangesAsync(cancellationToken);
        }
    }
}
