/*
 * Switches an environment's read-only flag on or off after the caller is checked for edit rights
 * on the project. The non-deleted project and its environment are loaded as tracked entities, so
 * the changes made by SetReadOnly and SetModified are written by the single SaveChangesAsync at
 * the end. Turning the flag on is refused while the monitoring module still reports write-method
 * monitors for that environment. Turning it off skips that check.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Monitoring.Contracts;
using Qualetro.Modules.Projects.Application.Commands.SetEnvironmentReadOnly;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Projects.Infrastructure.Handlers;

public class SetEnvironmentReadOnlyCommandHandler : ICommandHandler<SetEnvironmentReadOnlyCommand>
{
    private readonly ProjectsDbContext _dbContext;
    private readonly IResourceAuthorizationService _authService;
    private readonly IMonitoringModule _monitoringModule;

    public SetEnvironmentReadOnlyCommandHandler(
        ProjectsDbContext dbContext,
        IResourceAuthorizationService authService,
        IMonitoringModule monitoringModule)
    {
        _dbContext = dbContext;
        _authService = authService;
        _monitoringModule = monitoringModule;
    }

    public async Task Handle(SetEnvironmentReadOnlyCommand request, CancellationToken cancellationToken)
    {
        // Editing an environment requires edit access to the project.
        await _authService.EnsureCanEditProjectAsync(request.ProjectPublicId, cancellationToken);

        var project = await _dbContext.Projects
            .FirstOrDefaultAsync(p => p.PublicId == request.ProjectPublicId && !p.IsDeleted, cancellationToken);
        if (project is null)
        {
            throw new NotFoundException("Project not found.", "PROJECT_NOT_FOUND");
        }

        // The environment must belong to the loaded project, so an environment public id from
        // another project yields ENVIRONMENT_NOT_FOUND.
        var environment = await _dbContext.Environments
            .FirstOrDefaultAsync(e => e.PublicId == request.EnvironmentPublicId && e.ProjectId == project.Id, cancellationToken);
        if (environment is null)
        {
            throw new NotFoundException("Environment not found.", "ENVIRONMENT_NOT_FOUND");
        }

        // No-op if the flag is already what the caller asked for.
        if (environment.IsReadOnly == request.IsReadOnly)
        {
            // Returning here also skips SetModified and the save, so a repeated request leaves the
            // modification record unchanged.
            return;
        }

        // Only the switch to read-only is checked against monitors; making an environment writable
        // again never conflicts.
        if (request.IsReadOnly)
        {
            // Read-only blocks writes, so a monitor issuing write calls here would fail every
            // check.
            var conflictingMonitors = await _monitoringModule
                .GetWriteMethodMonitorNamesForEnvironmentAsync(project.OrganizationId, environment.Id, cancellationToken);

            // The conflict message lists every name returned; for monitors named A and B it reads
            // "still has 2 monitor(s) using a write method: A, B."
            if (conflictingMonitors.Count > 0)
            {
                throw new ConflictException(
                    $"This environment still has {conflictingMonitors.Count} monitor(s) using a write " +
                    $"method: {string.Join(", ", conflictingMonitors)}. Change them to GET, HEAD or " +
                    "OPTIONS — or delete them — before making the environment read-only.",
                    "ENVIRONMENT_HAS_WRITE_MONITORS");
            }
        }

        // Both calls only change the tracked entity in memory; nothing reaches the database until
        // SaveChangesAsync runs.
        environment.SetReadOnly(request.IsReadOnly);
        environment.SetModified(request.UserId);

        await _dbContext.SaveChangesAsync(cancellationToken);
    }
}
