/*
 * Returns a project's settings and creates a default settings row the first time they are read.
 * After the access check it loads the non-deleted project together with its settings. A second
 * query then turns the stored internal default-environment id into the environment's public id for
 * the DTO. Because of the lazy creation, this read path can also write to the database.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Projects.Application.Queries.GetProjectSettings;
using Qualetro.Modules.Projects.Contracts.Dtos;
using Qualetro.Modules.Projects.Domain.Entities;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Projects.Infrastructure.Handlers;

public class GetProjectSettingsQueryHandler : IQueryHandler<GetProjectSettingsQuery, ProjectSettingsDto>
{
    private readonly ProjectsDbContext _dbContext;
    private readonly IResourceAuthorizationService _authService;

    public GetProjectSettingsQueryHandler(ProjectsDbContext dbContext, IResourceAuthorizationService authService)
    {
        _dbContext = dbContext;
        _authService = authService;
    }

    public async Task<ProjectSettingsDto> Handle(GetProjectSettingsQuery request, CancellationToken cancellationToken)
    {
        // Verify project exists and user has access
        await _authService.EnsureCanAccessProjectAsync(request.ProjectPublicId, cancellationToken);

        // Include loads the Settings navigation with the project, so the null check below reflects
        // whether a settings row actually exists.
        var project = await _dbContext.Projects
            .Include(p => p.Settings)
            .FirstOrDefaultAsync(p => p.PublicId == request.ProjectPublicId && !p.IsDeleted, cancellationToken);

        // A missing id and a soft-deleted project both end here with the same PROJECT_NOT_FOUND
        // error.
        if (project is null)
        {
            throw new NotFoundException("Project not found.", "PROJECT_NOT_FOUND");
        }

        var settings = project.Settings;

        // Create default settings if none exist
        if (settings is null)
        {
            // The defaults are linked by the internal project Id and saved right away, so later
            // reads load this row and do not create another.
            settings = ProjectSettings.CreateDefault(project.Id);
            _dbContext.ProjectSettings.Add(settings);
            await _dbContext.SaveChangesAsync(cancellationToken);
        }

        // Get default environment public ID if set
        Guid? defaultEnvPublicId = null;
        // Settings keeps the internal environment id, while the DTO exposes only public ids, so a
        // lookup translates it. If that environment row is not found, the DTO carries null instead
        // of raising an error.
        if (settings.DefaultEnvironmentId.HasValue)
        {
            var defaultEnv = await _dbContext.Environments
                .FirstOrDefaultAsync(e => e.Id == settings.DefaultEnvironmentId.Value, cancellationToken);

            defaultEnvPublicId = defaultEnv?.PublicId;
        }

        // The values come from either the loaded settings or the defaults just saved.
        return new ProjectSettingsDto(
            settings.PublicId,
            defaultEnvPublicId,
            settings.EnableMockServer,
            settings.EnableApiTesting,
            settings.EnableAutoDocumentation,
            settings.DefaultResponseFormat,
            settings.RequestTimeoutSeconds);
    }
}
