/*
 * Changes a project's name and description after checking that the caller may edit it, reporting
 * unknown or soft-deleted projects as not found.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Projects.Application.Commands.UpdateProject;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Projects.Infrastructure.Handlers;

public class UpdateProjectCommandHandler : ICommandHandler<UpdateProjectCommand>
{
    private readonly ProjectsDbContext _dbContext;
    private readonly IResourceAuthorizationService _authService;

    public UpdateProjectCommandHandler(ProjectsDbContext dbContext, IResourceAuthorizationService authService)
    {
        _dbContext = dbContext;
        _authService = authService;
    }

    public async Task Handle(UpdateProjectCommand request, CancellationToken cancellationToken)
    {
        await _authService.EnsureCanEditProjectAsync(request.ProjectPublicId, cancellationToken);

        // Loaded with tracking, so the changes made by Update and SetModified are written by
        // SaveChangesAsync.
        var project = await _dbContext.Projects
            .FirstOrDefaultAsync(p => p.PublicId == request.ProjectPublicId && !p.IsDeleted, cancellationToken);

        // Unknown public ids and soft-deleted projects both end here, before anything is modified.
        if (project == null)
        {
            throw new NotFoundException("Project not found.", "PROJECT_NOT_FOUND");
        }
            
        project.Update(request.Name, request.Description);
        project.SetModified(request.UserId);

        await _dbContext.SaveChangesAsync(cancellationToken);
    }
}
