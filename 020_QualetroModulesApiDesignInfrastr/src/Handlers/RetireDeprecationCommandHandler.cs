/*
 * Moves a deprecation plan into the retired phase when a user requests it. The project is resolved
 * by public id from the projects database, and its internal id then scopes the specification and
 * plan lookups. Plans in phases that cannot be retired are rejected. Unless the caller confirms,
 * any request logged for the plan in the last seven days blocks retirement. After saving, it
 * resolves the deprecated version's public id for spec-version plans and publishes a lifecycle
 * event; a publishing failure is only logged, so the saved retirement stands.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Qualetro.Modules.ApiDesign.Application.Commands.RetireDeprecation;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Domain.Enums;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class RetireDeprecationCommandHandler : ICommandHandler<RetireDeprecationCommand>
{
    private readonly ApiDesignDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;
    private readonly IPublisher _publisher;
    private readonly ILogger<RetireDeprecationCommandHandler> _logger;

    public RetireDeprecationCommandHandler(
        ApiDesignDbContext dbContext,
        ProjectsDbContext projectsDbContext,
        IPublisher publisher,
        ILogger<RetireDeprecationCommandHandler> logger)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
        _publisher = publisher;
        _logger = logger;
    }

    public async Task Handle(RetireDeprecationCommand request, CancellationToken cancellationToken)
    {
        // Only the internal Id matters for the lookups below: filtering by it makes a
        // specification or plan from another project come back as not found.
        var project = await _projectsDbContext.Projects
            .Where(p => p.PublicId == request.ProjectPublicId)
            .Select(p => new { p.Id, p.OrganizationId })
            .FirstOrDefaultAsync(cancellationToken)
            ?? throw new NotFoundException("Project not found.", "PROJECT_NOT_FOUND");

        // The specification is only checked for existence and supplies its public id and name to
        // the event; it is never modified.
        var spec = await _dbContext.ApiSpecifications
            .Where(s => s.PublicId == request.SpecPublicId && s.ProjectId == project.Id)
            .Select(s => new { s.Id, s.Name, s.PublicId })
            .FirstOrDefaultAsync(cancellationToken);

        if (spec is null)
            throw new NotFoundException("Specification not found.", "SPEC_NOT_FOUND");

        // The plan is loaded as a full entity rather than a projection, so the changes made by
        // Retire and SetModified can be saved below.
        var plan = await _dbContext.DeprecationPlans
            .FirstOrDefaultAsync(
                d => d.PublicId == request.DeprecationPlanPublicId && d.ProjectId == project.Id,
                cancellationToken)
            ?? throw new NotFoundException("Deprecation plan not found.", "PLAN_NOT_FOUND");

        // Each of these four phases raises a conflict with its own error code; any other phase
        // goes on to retirement.
        if (plan.Phase == DeprecationPhase.Retired)
            throw new ConflictException("Deprecation plan is already retired.", "PLAN_ALREADY_RETIRED");

        if (plan.Phase == DeprecationPhase.Cancelled)
            throw new ConflictException("Cannot retire a cancelled deprecation plan.", "PLAN_CANCELLED");

        if (plan.Phase == DeprecationPhase.PendingApproval)
            throw new ConflictException("Cannot retire a deprecation plan that is pending approval.", "PLAN_PENDING_APPROVAL");

        if (plan.Phase == DeprecationPhase.Rejected)
            throw new ConflictException("Cannot retire a rejected deprecation plan.", "PLAN_REJECTED");

        // Check for recent active consumers unless explicitly confirmed
        if (!request.ConfirmActiveConsumers)
        {
            // The window counts whole UTC calendar days: if today in UTC is day 10, logs dated day
            // 3 onward count. Logs with a RequestCount of zero never block.
            var sevenDaysAgo = DateOnly.FromDateTime(DateTime.UtcNow.AddDays(-7));
            var hasRecentUsage = await _dbContext.DeprecationUsageLogs
                .AnyAsync(l =>
                    l.DeprecationPlanId == plan.Id &&
                    l.Date >= sevenDaysAgo &&
                    l.RequestCount > 0,
                    cancellationToken);

            if (hasRecentUsage)
            {
                throw new ConflictException(
                    "This endpoint still has active consumers in the last 7 days. Set confirmActiveConsumers to true to force retirement.",
                    "ACTIVE_CONSUMERS_DETECTED");
            }
        }

        // These calls only change the in-memory plan; nothing is stored until SaveChangesAsync.
        plan.Retire();
        plan.SetModified(request.ModifierUserId);

        // Saving before the event is published means a failed publish cannot undo the retirement.
        await _dbContext.SaveChangesAsync(cancellationToken);

        // Resolve the actual deprecated entity's publicId for notification hooks
        Guid? entityPublicId = null;
        // Only spec-version plans resolve an entity public id; for other entity types the event
        // carries null.
        if (plan.EntityType == "specVersion")
        {
            entityPublicId = await _dbContext.SpecVersions
                .Where(v => v.Id == plan.EntityId)
                .Select(v => v.PublicId)
                .FirstOrDefaultAsync(cancellationToken);
        }

        // Publish lifecycle event for notification integration hook
        try
        {
            await _publisher.Publish(
                ApiDesign.Domain.Events.ApiDesignLifecycleEvent.DeprecationRetired(
                    plan.OrganizationId,
                    plan.ProjectId,
                    spec.PublicId,
                    spec.Name,
                    entityPublicId,
                    plan.EntityType),
                cancellationToken);
        }
        catch (Exception ex)
        {
            // The exception is swallowed after logging, so the command still completes
            // successfully.
            _logger.LogError(ex, "Failed to publish deprecation.retired lifecycle event");
        }

        // Logged after a successful save, whether or not the event was published.
        _logger.LogInformation(
            "Deprecation plan {PlanId} manually retired by user {UserId}",
            plan.PublicId, request.ModifierUserId);
    }
}
