/*
 * Rejects a deprecation plan for an API specification and announces the rejection as a lifecycle
 * event. It looks up the project, the specification and the plan in that order, throwing
 * NotFoundException at the first one missing. It then applies the rejection to the tracked plan
 * and saves. Publishing comes only after the commit, and its failures are logged rather than
 * rethrown, so a saved rejection stands even when the event is lost.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Qualetro.Modules.ApiDesign.Application.Commands.RejectDeprecationPlan;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.ApiDesign.Domain.Events;
using Qualetro.Modules.Identity.Contracts;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class RejectDeprecationPlanCommandHandler : ICommandHandler<RejectDeprecationPlanCommand>
{
    private readonly ApiDesignDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;
    private readonly IPublisher _publisher;
    private readonly ICurrentUserService _currentUser;
    private readonly ILogger<RejectDeprecationPlanCommandHandler> _logger;

    public RejectDeprecationPlanCommandHandler(
        ApiDesignDbContext dbContext,
        ProjectsDbContext projectsDbContext,
        IPublisher publisher,
        ICurrentUserService currentUser,
        ILogger<RejectDeprecationPlanCommandHandler> logger)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
        _publisher = publisher;
        _currentUser = currentUser;
        _logger = logger;
    }

    public async Task Handle(RejectDeprecationPlanCommand request, CancellationToken cancellationToken)
    {
        // Only the internal id and organization are read: the id scopes the specification and plan
        // lookups, and both values go into the event.
        var project = await _projectsDbContext.Projects
            .Where(p => p.PublicId == request.ProjectPublicId)
            .Select(p => new { p.Id, p.OrganizationId })
            .FirstOrDefaultAsync(cancellationToken)
            ?? throw new NotFoundException("Project not found.", "PROJECT_NOT_FOUND");

        // The specification's name and public id are used only in the event payload, yet a missing
        // specification still stops the rejection before anything changes.
        var spec = await _dbContext.ApiSpecifications
            .Where(s => s.PublicId == request.SpecPublicId && s.ProjectId == project.Id)
            .Select(s => new { s.Id, s.Name, s.PublicId })
            .FirstOrDefaultAsync(cancellationToken)
            ?? throw new NotFoundException("Specification not found.", "SPEC_NOT_FOUND");

        // The plan is loaded without AsNoTracking, so the changes made by Reject and SetModified
        // below are picked up by SaveChangesAsync.
        var plan = await _dbContext.DeprecationPlans
            .FirstOrDefaultAsync(d => d.PublicId == request.DeprecationPlanPublicId && d.ProjectId == project.Id, cancellationToken)
            ?? throw new NotFoundException("Deprecation plan not found.", "PLAN_NOT_FOUND");

        plan.Reject(request.RejectorUserId, request.Comment);
        plan.SetModified(request.RejectorUserId);

        Guid? entityPublicId = null;
        // Only plans targeting a spec version carry an entity public id in the event; for any
        // other entity type, or when no version has the stored EntityId, it stays null.
        if (plan.EntityType == "specVersion")
        {
            entityPublicId = await _dbContext.SpecVersions
                .Where(v => v.Id == plan.EntityId)
                .Select(v => (Guid?)v.PublicId)
                .FirstOrDefaultAsync(cancellationToken);
        }

        // Saving before publishing means the event goes out only once the rejection is committed.
        await _dbContext.SaveChangesAsync(cancellationToken);

        try
        {
            // The "Unknown" fallback guarantees the event always carries a non-null actor name.
            var actorName = _currentUser.Name ?? _currentUser.Email ?? "Unknown";
            await _publisher.Publish(ApiDesignLifecycleEvent.DeprecationRejected(
                project.OrganizationId,
                project.Id,
                request.RejectorUserId,
                actorName,
                spec.PublicId,
                spec.Name,
                entityPublicId,
                plan.EntityType), cancellationToken);
        }
        catch (Exception ex)
        {
            // The exception is swallowed because the plan change is already saved, so failing the
            // command here would report an error for a rejection that did take effect.
            _logger.LogError(ex, "Failed to publish deprecation.rejected lifecycle event");
        }
    }
}
