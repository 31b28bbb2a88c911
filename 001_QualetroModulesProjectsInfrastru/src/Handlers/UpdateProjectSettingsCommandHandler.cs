/*
 * Changes a project's settings, including its default environment, after checking that the caller
 * may edit the project. The project is loaded together with its settings in one query. A missing
 * project, settings row or environment each raises NotFoundException before any entity is changed,
 * so a failed request saves nothing.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Projects.Application.Commands.UpdateProjectSettings;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Projects.Infrastructure.Handlers;

public class UpdateProjectSettingsCommandHandler : ICommandHandler<UpdateProjectSettingsCommand>
{
    private readonly ProjectsDbContext _dbContext;
    private readonly IResourceAuthorizationService _authService;

    public UpdateProjectSettingsCommandHandler(ProjectsDbContext dbContext, IResourceAuthorizationService authService)
    {
        _dbContext = dbContext;
        _authService = authService;
    }

    public async Task Handle(UpdateProjectSettingsCommand request, CancellationToken cancellationToken)
    {
        await _authService.EnsureCanEditProjectAsync(request.ProjectPublicId, cancellationToken);

        // Include is needed because the settings are read and modified through this navigation
        // property.
        var project = await _dbContext.Projects
            .Include(p => p.Settings)
            .FirstOrDefaultAsync(p => p.PublicId == request.ProjectPublicId && !p.IsDeleted, cancellationToken);

        if (project == null)
        {
            throw new NotFoundException("Project not found.", "PROJECT_NOT_FOUND");
        }

        var settings = project.Settings;
        if (settings == null)
        {
            throw new NotFoundException("Project settings not found.", "SETTINGS_NOT_FOUND");
        }

        // Stays null when no environment public id is sent, so leaving it out clears the default
        // environment rather than keeping the current one.
        long? defaultEnvironmentId = null;
        if (request.DefaultEnvironmentPublicId.HasValue)
        {
            // The environment must belong to this project; an id from another project is rejected
            // as not found.
            var env = await _dbContext.Environments
                .FirstOrDefaultAsync(e => e.PublicId == request.DefaultEnvironmentPublicId.Value && e.ProjectId == project.Id, cancellationToken);

            if (env == null)
            {
                throw new NotFoundException("Environment not found.", "ENVIRONMENT_NOT_FOUND");
            }

            defaultEnvironmentId = env.Id;
        }

        settings.SetDefaultEnvironment(defaultEnvironmentId);
        settings.Update(
            request.EnableMockServer,
            request.EnableApiTesting,
            request.EnableAutoDocumentation,
            request.DefaultResponseFormat,
            request.RequestTimeoutSeconds
        );
        // All changes are tracked on the loaded entities and persisted together by the single save
        // below.
        settings.SetModified(request.UserId);

        await _dbContext.SaveChangesAsync(cancellationToken);
    }
}
