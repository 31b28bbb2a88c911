/*
 * Force-advances one deprecation plan by a single phase. It checks the justification, then
 * resolves the project, the specification and the target entity to internal ids and loads the
 * matching plan. It then checks the plan's phase, records the force-advance, and moves GracePeriod
 * to SunsetPhase or SunsetPhase to Retired. The change is saved before the audit entry and the
 * lifecycle event. A publishing error is caught and logged, so the saved phase change stands. Both
 * helpers choose the SpecVersions or Endpoints table by entity type, one to resolve the target id
 * and one to gather specification details for the event.
 */
using System.Text.Json;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Qualetro.Modules.ApiDesign.Application.Commands.ForceAdvanceDeprecation;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Domain.Enums;
using Qualetro.Modules.ApiDesign.Domain.Events;
using Qualetro.Modules.ApiDesign.Domain.Governance;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Identity.Contracts;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

/// <summary>
/// Handles the ForceAdvanceDeprecation command.
/// Force-advances a deprecation plan to the next phase.
/// Only valid for plans in GracePeriod or SunsetPhase.
/// </summary>
public sealed class ForceAdvanceDeprecationCommandHandler : ICommandHandler<ForceAdvanceDeprecationCommand>
{
    /// <summary>
    /// Holds specifications, versions, endpoints and plans; the projects context is used only to
    /// turn the project public id into an internal id.
    /// </summary>
    private readonly ApiDesignDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;
    private readonly IPublisher _publisher;
    private readonly IAuditTrailService _auditTrail;
    private readonly ICurrentUserService _currentUser;
    private readonly ILogger<ForceAdvanceDeprecationCommandHandler> _logger;

    public ForceAdvanceDeprecationCommandHandler(
        ApiDesignDbContext dbContext,
        ProjectsDbContext projectsDbContext,
        IPublisher publisher,
        IAuditTrailService auditTrail,
        ICurrentUserService currentUser,
        ILogger<ForceAdvanceDeprecationCommandHandler> logger)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
        _publisher = publisher;
        _auditTrail = auditTrail;
        _currentUser = currentUser;
        _logger = logger;
    }

    public async Task Handle(ForceAdvanceDeprecationCommand request, CancellationToken cancellationToken)
    {
        // Runs before any query, so an empty or whitespace-only justification fails without
        // reading data.
        if (string.IsNullOrWhiteSpace(request.Justification))
            throw new ValidationException("Justification is required for force-advancing a deprecation plan.");

        // The organization id is passed with the project public id, and the internal id returned
        // here scopes every later query.
        var projectId = await _projectsDbContext.RequireProjectIdAsync(
            request.ProjectPublicId, request.OrganizationId, cancellationToken);

        // The cast to long? makes a missing specification come back as null, so the ?? throw
        // fires; a plain long projection would give 0 instead.
        var specInternalId = await _dbContext.ApiSpecifications
            .Where(s => s.PublicId == request.SpecPublicId && s.ProjectId == projectId)
            .Select(s => (long?)s.Id)
            .FirstOrDefaultAsync(cancellationToken)
            ?? throw new NotFoundException("Specification not found.", "SPEC_NOT_FOUND");

        // The helper's projection is non-nullable, so an unmatched entity yields 0, and that value
        // is passed into the plan query below.
        var entityId = await ResolveEntityIdAsync(request, specInternalId, cancellationToken);

        // The plan must match entity type, entity id, organization and project. It is loaded with
        // tracking, so the changes made to it below are written by SaveChangesAsync.
        var plan = await _dbContext.DeprecationPlans
            .FirstOrDefaultAsync(d =>
                d.EntityType == request.EntityType &&
                d.EntityId == entityId &&
                d.OrganizationId == request.OrganizationId &&
                d.ProjectId == projectId,
                cancellationToken)
            ?? throw new NotFoundException("Deprecation plan not found.", "DEPRECATION_PLAN_NOT_FOUND");

        // Only these two phases can be advanced; for example, a plan that is already Retired
        // raises a conflict with code INVALID_PHASE_FOR_FORCE_ADVANCE.
        if (plan.Phase != DeprecationPhase.GracePeriod && plan.Phase != DeprecationPhase.SunsetPhase)
            throw new ConflictException(
                $"Cannot force-advance a deprecation plan in {plan.Phase} phase. " +
                $"Only GracePeriod and SunsetPhase plans can be force-advanced.",
                "INVALID_PHASE_FOR_FORCE_ADVANCE");

        // Record the force-advance metadata and advance
        plan.RecordForceAdvance(request.ActorUserId, request.Justification);

        // Captured before AdvanceToSunsetPhase or Retire changes Phase, so the audit entry and log
        // can show both ends, e.g. GracePeriod to SunsetPhase.
        var fromPhase = plan.Phase;

        // Advance: GracePeriod → SunsetPhase, SunsetPhase → Retired
        if (plan.Phase == DeprecationPhase.GracePeriod)
            plan.AdvanceToSunsetPhase();
        else
            plan.Retire();

        // One save persists both the force-advance metadata and the phase change.
        await _dbContext.SaveChangesAsync(cancellationToken);

        // Resolve spec info for the event
        var specInfo = await ResolveSpecInfoAsync(plan, cancellationToken);

        // Audit: log the force-advance
        var actorName = _currentUser.Name ?? _currentUser.Email ?? "Unknown";
        // The actor name falls back from Name to Email to "Unknown". The details JSON looks like
        // {"FromPhase":"SunsetPhase","ToPhase":"Retired","Justification":"..."}.
        await _auditTrail.LogAsync(
            plan.OrganizationId, plan.EntityId, "DeprecationPlan", plan.PublicId,
            "force_advance_deprecation", request.ActorUserId, actorName,
            changedFields: null,
            details: JsonSerializer.Serialize(new { FromPhase = fromPhase.ToString(), ToPhase = plan.Phase.ToString(), Justification = request.Justification }),
            cancellationToken: cancellationToken);

        // Publish lifecycle event
        try
        {
            // The phase after advancing picks the event. SunsetPhase means the plan came from
            // GracePeriod, and its event carries SunsetAt. Retired means it came from SunsetPhase.
            if (plan.Phase == DeprecationPhase.SunsetPhase)
            {
                // Advanced from GracePeriod → SunsetPhase
                await _publisher.Publish(
                    ApiDesignLifecycleEvent.DeprecationSunsetImminent(
                        plan.OrganizationId, plan.ProjectId,
                        specInfo.SpecPublicId, specInfo.SpecName, specInfo.VersionPublicId,
                        plan.EntityType, plan.SunsetAt),
                    cancellationToken);
            }
            else if (plan.Phase == DeprecationPhase.Retired)
            {
                // Advanced from SunsetPhase → Retired
                await _publisher.Publish(
                    ApiDesignLifecycleEvent.DeprecationRetired(
                        plan.OrganizationId, plan.ProjectId,
                        specInfo.SpecPublicId, specInfo.SpecName, specInfo.VersionPublicId,
                        plan.EntityType),
                    cancellationToken);
            }
        }
        catch (Exception ex)
        {
            // The error is logged and not rethrown, so the command still completes after the save
            // and the audit entry.
            _logger.LogError(ex, "Failed to publish lifecycle event for force-advance");
        }

        // Logs the plan's internal Id together with both phases and the justification.
        _logger.LogInformation(
            "Deprecation plan {PlanId} force-advanced from {FromPhase} to {ToPhase} by user {UserId}. Justification: {Justification}",
            plan.Id, fromPhase, plan.Phase, request.ActorUserId, request.Justification);
    }

    private async Task<long> ResolveEntityIdAsync(ForceAdvanceDeprecationCommand request, long specId,
        CancellationToken ct)
    {
        // This is an exact string comparison, so any entity type other than "specVersion" is
        // looked up in Endpoints.
        if (request.EntityType == "specVersion")
        {
            // Restricting by specId keeps an entity with the same public id under another
            // specification from matching.
            return await _dbContext.SpecVersions
                .Where(v => v.PublicId == request.EntityPublicId && v.ApiSpecificationId == specId)
                .Select(v => v.Id)
                .FirstOrDefaultAsync(ct);
        }

        return await _dbContext.Endpoints
            .Where(e => e.PublicId == request.EntityPublicId && e.ApiSpecificationId == specId)
            .Select(e => e.Id)
            .FirstOrDefaultAsync(ct);
    }

    /// <summary>
    /// VersionPublicId is set only when the deprecated entity is a spec version; it is null for
    /// endpoints.
    /// </summary>
    private record SpecInfo(Guid SpecPublicId, string SpecName, Guid? VersionPublicId);

    /// <summary>
    /// Joins the plan's entity to its parent specification to get the public id and name used in
    /// the event payload.
    /// </summary>
    private async Task<SpecInfo> ResolveSpecInfoAsync(DeprecationPlan plan, CancellationToken ct)
    {
        if (plan.EntityType == "specVersion")
        {
            var info = await _dbContext.SpecVersions
                .Where(v => v.Id == plan.EntityId)
                .Join(_dbContext.ApiSpecifications, v => v.ApiSpecificationId, s => s.Id,
                    (v, s) => new SpecInfo(s.PublicId, s.Name, v.PublicId))
                .FirstOrDefaultAsync(ct);
            // When the join finds nothing, an Empty-Guid/"Unknown" placeholder lets event
            // publishing go ahead instead of failing.
            return info ?? new SpecInfo(Guid.Empty, "Unknown", null);
        }

        var endpointInfo = await _dbContext.Endpoints
            .Where(e => e.Id == plan.EntityId)
            .Join(_dbContext.ApiSpecifications, e => e.ApiSpecificationId, s => s.Id,
                (e, s) => new SpecInfo(s.PublicId, s.Name, null))
            .FirstOrDefaultAsync(ct);
        return endpointInfo ?? new SpecInfo(Guid.Empty, "Unknown", null);
    }
}
