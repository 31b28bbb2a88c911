/*
 * Deletes a project without removing its row. After a delete-permission check it loads the
 * non-deleted project, calls its Delete and SetModified methods with the requesting user, saves,
 * and then publishes a ProjectArchived lifecycle event. Publishing is best-effort and cannot undo
 * the saved deletion.
 */
using MediatR;
using Qualetro.Modules.Identity.Contracts;
using Qualetro.Modules.Projects.Application.Commands.DeleteProject;
using Qualetro.Modules.Projects.Domain.Events;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;
using Microsoft.Extensions.Logging;
using Microsoft.EntityFrameworkCore;

namespace Qualetro.Modules.Projects.Infrastructure.Handlers;

public class DeleteProjectCommandHandler : ICommandHandler<DeleteProjectCommand>
{
    private readonly ProjectsDbContext _dbContext;
    private readonly IResourceAuthorizationService _authService;
    private readonly IPublisher _publisher;
    private readonly ICurrentUserService _currentUser;
    private readonly ILogger<DeleteProjectCommandHandler> _logger;

    public DeleteProjectCommandHandler(
        ProjectsDbContext dbContext,
        IResourceAuthorizationService authService,
        IPublisher publisher,
        ICurrentUserService currentUser,
        ILogger<DeleteProjectCommandHandler> logger)
    {
        _dbContext = dbContext;
        _authService = authService;
        _publisher = publisher;
        _currentUser = currentUser;
        _logger = logger;
    }

    public async Task Handle(DeleteProjectCommand request, CancellationToken cancellationToken)
    {
        await _authService.EnsureCanDeleteProjectAsync(request.ProjectPublicId, cancellationToken);

        var project = await _dbContext.Projects
            .FirstOrDefaultAsync(p => p.PublicId == request.ProjectPublicId && !p.IsDeleted, cancellationToken)
            ?? throw new NotFoundException("Project not found.", "PROJECT_NOT_FOUND");

        // No Remove call is made, so the project entity records the deletion itself, and
        // SetModified stamps the same user as the last modifier.
        project.Delete(request.UserId);
        project.SetModified(request.UserId);

        // The save comes before publishing, so subscribers only hear of a deletion that is already
        // stored.
        await _dbContext.SaveChangesAsync(cancellationToken);

        // Publish lifecycle event
        try {
            // The display name falls back to the email, then to the literal Unknown when both are
            // null.
            var performedBy = _currentUser.Name ?? _currentUser.Email ?? "Unknown";
            await _publisher.Publish(ProjectLifecycleEvent.ProjectArchived(
                project.OrganizationId,
                project.Id,
                request.UserId,
                performedBy,
                project.PublicId,
                project.Name,
                project.Slug), cancellationToken);
        }
        catch (Exception ex) {
            // Any exception from publishing, including cancellation, is logged and swallowed, so
            // the request still completes successfully after the save.
            _logger.LogError(ex, "Failed to publish lifecycle event for project deletion");
        }
    }
}
