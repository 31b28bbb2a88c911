/*
 * Moves an API specification version from review back to draft. The project, then the
 * specification inside that project, then the version inside that specification are looked up in
 * turn, so a version is only reached through its own project and a missing level raises not-found.
 * After the status check, the version is changed, saved, and two events are published: an
 * entity-changed event, then a lifecycle event whose failures are only logged.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Qualetro.Modules.ApiDesign.Application.Commands.ReturnSpecVersionToDraft;
using Qualetro.Modules.ApiDesign.Domain.Events;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Identity.Contracts;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class ReturnSpecVersionToDraftCommandHandler : ICommandHandler<ReturnSpecVersionToDraftCommand>
{
    private readonly ApiDesignDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;
    private readonly IPublisher _publisher;
    private readonly ICurrentUserService _currentUser;
    private readonly ILogger<ReturnSpecVersionToDraftCommandHandler> _logger;

    public ReturnSpecVersionToDraftCommandHandler(
        ApiDesignDbContext dbContext,
        ProjectsDbContext projectsDbContext,
        IPublisher publisher,
        ICurrentUserService currentUser,
        ILogger<ReturnSpecVersionToDraftCommandHandler> logger)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
        _publisher = publisher;
        _currentUser = currentUser;
        _logger = logger;
    }

    public async Task Handle(ReturnSpecVersionToDraftCommand request, CancellationToken cancellationToken)
    {
        // Projects come from a separate context. Only Id, which scopes the specification query,
        // and OrganizationId, which the lifecycle event needs, are read.
        var project = await _projectsDbContext.Projects
            .Where(p => p.PublicId == request.ProjectPublicId)
            .Select(p => new { p.Id, p.OrganizationId })
            .FirstOrDefaultAsync(cancellationToken);

        if (project == null)
        {
            throw new NotFoundException("Project not found.", "PROJECT_NOT_FOUND");
        }

        var spec = await _dbContext.ApiSpecifications
            .Where(s => s.PublicId == request.SpecPublicId && s.ProjectId == project.Id)
            .Select(s => new { s.Id, s.Name, s.PublicId })
            .FirstOrDefaultAsync(cancellationToken);

        if (spec == null)
        {
            throw new NotFoundException("Specification not found.", "SPEC_NOT_FOUND");
        }

        // Unlike the projected project and spec, the version is loaded as a tracked entity, so the
        // changes below are written by SaveChangesAsync.
        var version = await _dbContext.SpecVersions
            .FirstOrDefaultAsync(v => v.PublicId == request.VersionPublicId && v.ApiSpecificationId == spec.Id, cancellationToken);

        if (version is null)
        {
            throw new NotFoundException("Version not found.", "VERSION_NOT_FOUND");
        }

        // Any version not in Review, including one already in Draft, gets a conflict, and nothing
        // is saved or published.
        if (version.Status != Domain.Enums.VersionStatus.Review)
        {
            throw new ConflictException("Only versions in review can be returned to draft.", "VERSION_NOT_IN_REVIEW");
        }

        version.ReturnToDraft();
        version.SetModified(request.ModifierUserId);

        // Saving comes before publishing, so listeners only hear of a stored change. If the save
        // throws, no event is sent.
        await _dbContext.SaveChangesAsync(cancellationToken);

        await _publisher.Publish(
            new EntityChangedIntegrationEvent(
                request.VersionPublicId, "specVersion", version.PublicId, "returnedToDraft", _currentUser.SignalRConnectionId),
            cancellationToken);

        // A failed lifecycle publish is logged and not rethrown, so the command still succeeds
        // once the save and first publish are done.
        try
        {
            // The display name falls back to the email, then to "Unknown".
            var userName = _currentUser.Name ?? _currentUser.Email ?? "Unknown";
            await _publisher.Publish(
                ApiDesignLifecycleEvent.VersionStatusChanged(
                    project.OrganizationId, project.Id, request.ProjectPublicId,
                    request.ModifierUserId, userName,
                    spec.PublicId, spec.Name,
                    version.PublicId, version.VersionNumber,
                    "review", "draft"),
                cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to publish lifecycle event for version return to draft");
        }
    }
}
