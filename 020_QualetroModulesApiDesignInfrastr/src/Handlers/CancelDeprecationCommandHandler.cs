/*
 * Cancels a deprecation plan for a specification's version or endpoint. It resolves the project,
 * specification and plan by public id and rejects plans outside the three cancellable phases. It
 * then cancels the plan and, unless the plan was in its grace period, reverts the deprecated state
 * of its target. All entity changes are written in one SaveChangesAsync call before a lifecycle
 * event is published, so a failed publish cannot undo the cancellation.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Qualetro.Modules.ApiDesign.Application.Commands.CancelDeprecation;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Modules.Identity.Contracts;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;
using Qualetro.Modules.ApiDesign.Domain.Events;
using Qualetro.Modules.ApiDesign.Domain.Enums;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class CancelDeprecationCommandHandler : ICommandHandler<CancelDeprecationCommand>
{
    private readonly ApiDesignDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;
    private readonly MediatR.IPublisher _publisher;
    private readonly Qualetro.Modules.Identity.Contracts.ICurrentUserService _currentUser;
    private readonly Microsoft.Extensions.Logging.ILogger<CancelDeprecationCommandHandler> _logger;

    public CancelDeprecationCommandHandler(
        ApiDesignDbContext dbContext,
        ProjectsDbContext projectsDbContext,
        MediatR.IPublisher publisher,
        Qualetro.Modules.Identity.Contracts.ICurrentUserService currentUser,
        Microsoft.Extensions.Logging.ILogger<CancelDeprecationCommandHandler> logger)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
        _publisher = publisher;
        _currentUser = currentUser;
        _logger = logger;
    }

    public async Task Handle(CancelDeprecationCommand request, CancellationToken cancellationToken)
    {
        // Only the internal id and organization id are projected; the internal id scopes the
        // specification and plan lookups that follow, and both values feed the event.
        var project = await _projectsDbContext.Projects
            .Where(p => p.PublicId == request.ProjectPublicId)
            .Select(p => new { p.Id, p.OrganizationId })
            .FirstOrDefaultAsync(cancellationToken)
            ?? throw new NotFoundException("Project not found.", "PROJECT_NOT_FOUND");

        // The specification is loaded only for its name and public id, which go into the event;
        // the plan lookup below is scoped by project, not by this specification.
        var spec = await _dbContext.ApiSpecifications
            .Where(s => s.PublicId == request.SpecPublicId && s.ProjectId == project.Id)
            .Select(s => new { s.Id, s.Name, s.PublicId })
            .FirstOrDefaultAsync(cancellationToken)
            ?? throw new NotFoundException("Specification not found.", "SPEC_NOT_FOUND");

        var plan = await _dbContext.DeprecationPlans
            .FirstOrDefaultAsync(d =>
                d.PublicId == request.DeprecationPlanPublicId &&
                d.ProjectId == project.Id,
                cancellationToken)
            ?? throw new NotFoundException("Deprecation plan not found.", "PLAN_NOT_FOUND");

        // Cancelling is allowed from exactly three phases; any other phase throws a conflict
        // before any entity is changed.
        if (plan.Phase != DeprecationPhase.PendingApproval
            && plan.Phase != DeprecationPhase.Announced
            && plan.Phase != DeprecationPhase.GracePeriod)
        {
            throw new ConflictException(
                "Deprecation plan can only be cancelled while pending approval, announced or in grace period.",
                "PLAN_NOT_CANCELLABLE");
        }

        // Read before Cancel so it reflects the phase the command found. A plan in grace period
        // leaves its target marked deprecated; only pending or announced plans have that mark
        // reverted.
        var wasActive = plan.Phase == DeprecationPhase.GracePeriod;
        plan.Cancel();
        plan.SetModified(request.ModifierUserId);

        Guid? targetPublicId = null;
        // Any entity type other than specVersion is handled as an endpoint. A target that is not
        // found is skipped without error, so only the plan change is saved.
        if (plan.EntityType == "specVersion")
        {
            var version = await _dbContext.SpecVersions
                .FirstOrDefaultAsync(v => v.Id == plan.EntityId, cancellationToken);
            if (version is not null)
            {
                if (!wasActive)
                {
                    version.UndoDeprecation();
                    version.SetModified(request.ModifierUserId);
                }

                // Set whether or not the deprecation was undone; for endpoints the event carries
                // null here.
                targetPublicId = version.PublicId;
            }
        }
        else
        {
            var endpoint = await _dbContext.Endpoints
                .FirstOrDefaultAsync(e => e.Id == plan.EntityId, cancellationToken);
            if (endpoint is not null && !wasActive)
            {
                endpoint.SetDeprecated(false);
                endpoint.SetModified(request.ModifierUserId);
            }
        }

        await _dbContext.SaveChangesAsync(cancellationToken);

        // Publish errors are logged and swallowed, so the command still succeeds once the save
        // above has completed.
        try
        {
            // Falls back from the user's name to their email, then to the literal Unknown when
            // both are null.
            var actorName = _currentUser.Name ?? _currentUser.Email ?? "Unknown";
            await _publisher.Publish(
                ApiDesignLifecycleEvent.DeprecationCancelled(
                    project.OrganizationId, project.Id, request.ModifierUserId, actorName,
                    spec.PublicId, spec.Name,
                    targetPublicId, plan.EntityType),
                cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to publish deprecation.cancelled lifecycle event");
        }
    }
}
