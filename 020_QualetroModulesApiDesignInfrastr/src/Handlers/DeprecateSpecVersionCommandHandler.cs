/*
 * Deprecates one published spec version, found through the project and specification public ids in
 * the request. Project, specification and version are looked up in turn, each scoped by the
 * previous one's internal id, and any miss throws a not-found error. The organization's
 * deprecation policy and any active deprecation plan then decide between two paths: store a plan
 * awaiting approval and stop, or deprecate the version now, save and publish events. A failed
 * integration event reaches the caller, while failed lifecycle events are only logged.
 */
using Microsoft.Extensions.Logging;
using Qualetro.Modules.ApiDesign.Application.Commands.DeprecateSpecVersion;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Domain.Enums;
using Qualetro.Modules.ApiDesign.Domain.Events;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Identity.Contracts;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class DeprecateSpecVersionCommandHandler : ICommandHandler<DeprecateSpecVersionCommand>
{
    private readonly ApiDesignDbContext _dbContext;
    /// <summary>
    /// Used only to read the project's id and organization id; nothing is saved through this
    /// context.
    /// </summary>
    private readonly ProjectsDbContext _projectsDbContext;
    private readonly IPublisher _publisher;
    private readonly ICurrentUserService _currentUser;
    private readonly ILogger<DeprecateSpecVersionCommandHandler> _logger;

    public DeprecateSpecVersionCommandHandler(
        ApiDesignDbContext dbContext,
        ProjectsDbContext projectsDbContext,
        IPublisher publisher,
        ICurrentUserService currentUser,
        ILogger<DeprecateSpecVersionCommandHandler> logger)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
        _publisher = publisher;
        _currentUser = currentUser;
        _logger = logger;
    }

    public async Task Handle(DeprecateSpecVersionCommand request, CancellationToken cancellationToken)
    {
        // Only Id and OrganizationId are projected; the internal Id then scopes the specification
        // lookup, so a specification from another project counts as not found.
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

        // Loaded as a tracked entity rather than a projection because it is changed and saved
        // further down.
        var version = await _dbContext.SpecVersions
            .FirstOrDefaultAsync(v => v.PublicId == request.VersionPublicId && v.ApiSpecificationId == spec.Id, cancellationToken);

        if (version == null)
        {
            throw new NotFoundException("Version not found.", "VERSION_NOT_FOUND");
        }

        // Any status other than Published is rejected with a conflict before any plan is looked at
        // or created.
        if (version.Status != VersionStatus.Published)
        {
            throw new ConflictException("Only published versions can be deprecated.", "VERSION_NOT_PUBLISHED");
        }

        // Check for existing active deprecation plan for this version
        var existingPlanPhase = await _dbContext.DeprecationPlans
            .Where(d => d.EntityType == "specVersion" && d.EntityId == version.Id && d.Phase != DeprecationPhase.SunsetPhase && d.Phase != DeprecationPhase.Rejected && d.Phase != DeprecationPhase.Cancelled)
            .Select(d => (DeprecationPhase?)d.Phase)
            .FirstOrDefaultAsync(cancellationToken);

        // If there's a pending approval, don't allow
        if (existingPlanPhase == DeprecationPhase.PendingApproval)
        {
            // When the active plan is in any other phase, it does not block; the request goes on
            // to immediate deprecation.
            throw new ConflictException("A deprecation plan for this version is pending approval.", "PLAN_PENDING_APPROVAL");
        }

        // Check if org requires approval for spec version deprecation
        var requiresApproval = await _dbContext.OrgDeprecationPolicies
            .AsNoTracking()
            .Where(p => p.OrganizationId == project.OrganizationId)
            .Select(p => (bool?)p.RequireApproval)
            .FirstOrDefaultAsync(cancellationToken);

        // A missing policy row gives null, and null != false, so an organization without a policy
        // is treated as requiring approval. For example, no policy and no active plan create a
        // pending plan, while RequireApproval false or an existing non-pending plan deprecate
        // right away.
        if (requiresApproval != false && existingPlanPhase == null)
        {
            // Create deprecation plan in PendingApproval phase
            var plan = DeprecationPlan.Create(
                "specVersion",
                version.Id,
                DateTimeOffset.UtcNow.AddDays(90),
                project.OrganizationId,
                project.Id,
                requiresApproval: true);
            // Records the requesting user as the plan's creator.
            plan.SetCreated(request.ModifierUserId);

            _dbContext.DeprecationPlans.Add(plan);
            // Saved before publishing, so the pending plan is stored even if the event below
            // fails.
            await _dbContext.SaveChangesAsync(cancellationToken);

            // Emit lifecycle event for approval request
            try
            {
                // Falls back from name to email to a fixed label so the event always carries a
                // display name.
                var userName = _currentUser.Name ?? _currentUser.Email ?? "Unknown";
                await _publisher.Publish(
                    ApiDesignLifecycleEvent.DeprecationApprovalRequested(
                        project.OrganizationId,
                        project.Id,
                        request.ModifierUserId,
                        userName,
                        spec.PublicId,
                        spec.Name,
                        version.PublicId,
                        "specVersion",
                        plan.SunsetAt),
                    cancellationToken);
            }
            catch (Exception ex)
            {
                // Logged and swallowed, so the caller still sees success once the plan is saved.
                _logger.LogError(ex, "Failed to publish deprecation.approval_requested lifecycle event");
            }

            // The version keeps its Published status here; only the plan has been stored.
            return; // Hold — awaiting approval
        }

        // Deprecate immediately
        version.Deprecate();
        // Stamps the requesting user on the version change that the save below persists.
        version.SetModified(request.ModifierUserId);

        // Create deprecation plan only if none exists yet (idempotent)
        if (existingPlanPhase == null)
        {
            // Sunset is set 90 days from now, and the requiresApproval argument is left out,
            // unlike the approval path.
            var plan = DeprecationPlan.Create(
                "specVersion",
                version.Id,
                DateTimeOffset.UtcNow.AddDays(90),
                project.OrganizationId,
                project.Id);
            // Records the requesting user as the plan's creator.
            plan.SetCreated(request.ModifierUserId);

            _dbContext.DeprecationPlans.Add(plan);
        }

        // One save commits the version change and any new plan together.
        await _dbContext.SaveChangesAsync(cancellationToken);

        // Publish integration event for cross-module updates.
        // Not wrapped in try/catch, so publishing failures propagate to the caller.
        await _publisher.Publish(
            new EntityChangedIntegrationEvent(
                EntityPublicId: request.VersionPublicId,
                EntityType: "specVersion",
                SpecVersionPublicId: version.PublicId,
                ChangeType: "deprecated",
                InitiatingConnectionId: _currentUser.SignalRConnectionId),
            cancellationToken);

        // Emit lifecycle event (best-effort)
        try
        {
            var userName = _currentUser.Name ?? _currentUser.Email ?? "Unknown";
            await _publisher.Publish(
                ApiDesignLifecycleEvent.SpecDeprecated(
                    project.OrganizationId,
                    project.Id,
                    request.ProjectPublicId,
                    request.ModifierUserId,
                    userName,
                    spec.PublicId,
                    spec.Name,
                    version.PublicId,
                    version.VersionNumber),
                cancellationToken);
        }
        catch (Exception ex)
        {
            // Logged only; the deprecation is already saved and the integration event already
            // published.
            _logger.LogError(ex, "Failed to publish lifecycle event for spec deprecation");
        }
    }
}
