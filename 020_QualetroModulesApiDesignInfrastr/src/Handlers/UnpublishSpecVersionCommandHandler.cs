/*
 * Withdraws a published spec version through three lookups: project, then specification, then
 * version. Each lookup is narrowed by the id found in the step before, so a version is only found
 * under the project and spec named in the request. Two checks then let through only Published
 * versions with the Internal target. The entity is then changed and saved, and two events go out
 * afterwards. The change notification is not wrapped in a try, so its failure reaches the caller
 * even though the save has already been stored. A failure of the lifecycle event is only logged.
 */
using MediatR;
using Qualetro.Modules.ApiDesign.Application.Commands.UnpublishSpecVersion;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Domain.Enums;
using Qualetro.Modules.ApiDesign.Domain.Events;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Identity.Contracts;
using Qualetro.Modules.Projects.Domain.Entities;
using Microsoft.Extensions.Logging;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class UnpublishSpecVersionCommandHandler : ICommandHandler<UnpublishSpecVersionCommand>
{
    private readonly ApiDesignDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;
    private readonly IPublisher _publisher;
    private readonly ICurrentUserService _currentUser;
    private readonly ILogger<UnpublishSpecVersionCommandHandler> _logger;

    public UnpublishSpecVersionCommandHandler(ApiDesignDbContext dbContext, ProjectsDbContext projectsDbContext, IPublisher publisher, ICurrentUserService currentUser, ILogger<UnpublishSpecVersionCommandHandler> logger)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
        _publisher = publisher;
        _currentUser = currentUser;
        _logger = logger;
    }

    public async Task Handle(UnpublishSpecVersionCommand request, CancellationToken cancellationToken)
    {
        // Only Id and OrganizationId are projected. Id scopes the spec query, and both values feed
        // the lifecycle event.
        var project = await _projectsDbContext.Projects
            .Where(p => p.PublicId == request.ProjectPublicId)
            .Select(p => new { p.Id, p.OrganizationId })
            .FirstOrDefaultAsync(cancellationToken);
        if (project is null)
            throw new NotFoundException("Project not found.", "PROJECT_NOT_FOUND");

        var spec = await _dbContext.ApiSpecifications
            .Where(s => s.PublicId == request.SpecPublicId && s.ProjectId == project.Id)
            .Select(s => new { s.Id, s.Name, s.PublicId })
            .FirstOrDefaultAsync(cancellationToken);
        if (spec is null)
            throw new NotFoundException("Specification not found.", "SPEC_NOT_FOUND");

        // Loaded as a tracked entity, unlike the two projections above, because this is the row
        // that Unpublish changes and SaveChangesAsync persists.
        var specVersion = await _dbContext.SpecVersions
            .FirstOrDefaultAsync(v => v.PublicId == request.VersionPublicId && v.ApiSpecificationId == spec.Id, cancellationToken);
        if (specVersion is null)
            throw new NotFoundException("Version not found.", "VERSION_NOT_FOUND");

        if (specVersion.Status != VersionStatus.Published)
            throw new ConflictException("Only published versions can be unpublished.", "VERSION_NOT_PUBLISHED");

        // Example: a Published version with target Public passes the status check but stops here
        // with a conflict, and the row stays unchanged.
        if (specVersion.PublishTarget != PublishTarget.Internal)
            throw new ConflictException("Only versions published to Internal target can be unpublished. Public and ExportOnly versions cannot be withdrawn.", "CANNOT_UNPUBLISH_NON_INTERNAL");

        specVersion.Unpublish();
        specVersion.SetModified(request.ModifierUserId);

        // Saving before either publish means listeners only hear of the change once it has been
        // stored.
        await _dbContext.SaveChangesAsync(cancellationToken);

        // The caller's SignalRConnectionId is sent along with the entity change.
        await _publisher.Publish(new EntityChangedIntegrationEvent(
            request.VersionPublicId,
            "specVersion",
            specVersion.PublicId,
            "unpublished",
            _currentUser.SignalRConnectionId), cancellationToken);

        try
        {
            // Falls back from name to email to the literal Unknown, so the event always carries an
            // actor label.
            var actorName = _currentUser.Name ?? _currentUser.Email ?? "Unknown";
            // The transition is reported as the fixed strings published and draft, not read back
            // from the entity's status.
            await _publisher.Publish(ApiDesignLifecycleEvent.VersionStatusChanged(
                project.OrganizationId, project.Id,
                request.ProjectPublicId, request.ModifierUserId, actorName,
                spec.PublicId, spec.Name,
                specVersion.PublicId, specVersion.VersionNumber,
                "published",
                "draft"), cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to publish lifecycle event for version unpublish");
        }
    }
}
