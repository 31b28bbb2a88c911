/*
 * Creates a deprecation plan for an endpoint or a published spec version, after enforcing the
 * owning organization's deprecation policy. The handler resolves the project, then the
 * specification inside it, and validates the entity type and the policy rules. It then loads the
 * target entity, refuses a second active plan and resolves an optional successor endpoint. The
 * plan, with any sunset-policy overrides, is saved in one SaveChangesAsync call, together with the
 * entity's deprecation flag when no approval is needed. A lifecycle event follows the save, and a
 * failure to publish it is only logged.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Qualetro.Modules.ApiDesign.Application.Commands.CreateDeprecationPlan;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Domain.Enums;
using Qualetro.Modules.ApiDesign.Domain.Events;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Identity.Contracts;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class CreateDeprecationPlanCommandHandler : ICommandHandler<CreateDeprecationPlanCommand, DeprecationPlanDto>
{
    private readonly ApiDesignDbContext _dbContext;
    /// <summary>
    /// Projects are read through their own context, while specs, entities and plans all go through
    /// _dbContext.
    /// </summary>
    private readonly ProjectsDbContext _projectsDbContext;
    private readonly IPublisher _publisher;
    private readonly ICurrentUserService _currentUser;
    private readonly ILogger<CreateDeprecationPlanCommandHandler> _logger;

    public CreateDeprecationPlanCommandHandler(
        ApiDesignDbContext dbContext,
        ProjectsDbContext projectsDbContext,
        IPublisher publisher,
        ICurrentUserService currentUser,
        ILogger<CreateDeprecationPlanCommandHandler> logger)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
        _publisher = publisher;
        _currentUser = currentUser;
        _logger = logger;
    }

    public async Task<DeprecationPlanDto> Handle(CreateDeprecationPlanCommand request, CancellationToken cancellationToken)
    {
        // Only Id and OrganizationId are projected; the organization id drives the policy lookup
        // and is stored on the plan and the event.
        var project = await _projectsDbContext.Projects
            .Where(p => p.PublicId == request.ProjectPublicId)
            .Select(p => new { p.Id, p.OrganizationId })
            .FirstOrDefaultAsync(cancellationToken)
            ?? throw new NotFoundException("Project not found.", "PROJECT_NOT_FOUND");

        // Filtering on project.Id means a spec public id that belongs to another project is
        // reported as not found.
        var spec = await _dbContext.ApiSpecifications
            .Where(s => s.PublicId == request.SpecPublicId && s.ProjectId == project.Id)
            .Select(s => new { s.Id, s.Name, s.PublicId })
            .FirstOrDefaultAsync(cancellationToken)
            ?? throw new NotFoundException("Specification not found.", "SPEC_NOT_FOUND");

        // The comparison is exact and case-sensitive, so a value such as "Endpoint" is rejected;
        // the same two strings later choose the branch and are stored on the plan.
        if (request.EntityType != "endpoint" && request.EntityType != "specVersion")
            throw new ValidationException("Entity type must be 'endpoint' or 'specVersion'.", "INVALID_ENTITY_TYPE");

        // Org policy checks
        var policy = await _dbContext.OrgDeprecationPolicies
            .AsNoTracking()
            .FirstOrDefaultAsync(p => p.OrganizationId == project.OrganizationId, cancellationToken);

        // With no policy row the defaults are a 90-day grace period, a required migration guide,
        // required approval and no required successor. With 90 days, a sunset on today's UTC date
        // plus 89 days fails and plus 90 passes, because only dates are compared and the time of
        // day is dropped.
        var minGracePeriod = policy?.MinGracePeriodDays ?? 90;
        var minSunsetDate = DateTime.UtcNow.Date.AddDays(minGracePeriod);
        if (request.SunsetAt.UtcDateTime.Date < minSunsetDate)
            throw new ValidationException($"Sunset date must be at least {minGracePeriod} days in the future.", "SUNSET_TOO_SOON");

        if ((policy?.RequireMigrationGuide ?? true) && string.IsNullOrWhiteSpace(request.MigrationGuide))
            throw new ValidationException("A migration guide is required by the organization's deprecation policy.", "MIGRATION_GUIDE_REQUIRED");

        // Only an explicit true in a stored policy demands a successor, and only
        // SuccessorEndpointPublicId satisfies it; SuccessorSpecPublicId does not count.
        if (policy?.RequireSuccessorLink == true && request.SuccessorEndpointPublicId is null)
            throw new ValidationException("A successor endpoint is required by the organization's deprecation policy.", "SUCCESSOR_REQUIRED");

        var requireApproval = policy?.RequireApproval ?? true;

        Guid? entityPublicId = null;
        long entityId;

        // Verify entity exists and mark as deprecated.
        // When approval is required the entity is NOT immediately marked deprecated.
        if (request.EntityType == "specVersion")
        {
            // The version is loaded with tracking, so Deprecate and SetModified below are written
            // by the later SaveChangesAsync without any explicit update call.
            var version = await _dbContext.SpecVersions
                .FirstOrDefaultAsync(v => v.PublicId == request.EntityPublicId && v.ApiSpecificationId == spec.Id, cancellationToken)
                ?? throw new NotFoundException("Version not found.", "VERSION_NOT_FOUND");

            // Any status other than Published is a conflict.
            if (version.Status != VersionStatus.Published)
                throw new ConflictException("Only published versions can be deprecated.", "VERSION_NOT_PUBLISHED");

            entityId = version.Id;
            entityPublicId = version.PublicId;

            // With approval required the version is left unchanged here, so its state changes only
            // through whatever later acts on the plan.
            if (!requireApproval)
            {
                version.Deprecate();
                version.SetModified(request.CreatorUserId);
            }
        }
        else
        {
            // Soft-deleted endpoints are excluded, so deprecating one reports not found.
            var endpoint = await _dbContext.Endpoints
                .FirstOrDefaultAsync(e => e.PublicId == request.EntityPublicId
                    && e.ApiSpecificationId == spec.Id
                    && !e.IsDeleted, cancellationToken)
                ?? throw new NotFoundException("Endpoint not found.", "ENDPOINT_NOT_FOUND");

            // Unlike the version path, an endpoint carries its own deprecated flag, and a flagged
            // endpoint is refused before any plan check.
            if (endpoint.IsDeprecated)
                throw new ConflictException("Endpoint is already deprecated.", "ENDPOINT_ALREADY_DEPRECATED");

            entityId = endpoint.Id;
            entityPublicId = endpoint.PublicId;

            if (!requireApproval)
            {
                endpoint.SetDeprecated(true);
                endpoint.SetModified(request.CreatorUserId);
            }
        }

        // Check existing active plan
        var existingPlan = await _dbContext.DeprecationPlans
            .AnyAsync(d => d.EntityType == request.EntityType &&
                          d.EntityId == entityId &&
                          d.Phase != DeprecationPhase.Retired &&
                          d.Phase != DeprecationPhase.Rejected,
                cancellationToken);

        // Plans in any phase other than Retired or Rejected count as active, so a rejected or
        // retired plan can be followed by a new one. The entity may already have been changed in
        // memory, but throwing here comes before SaveChangesAsync, so nothing is written.
        if (existingPlan)
            throw new ConflictException("An active deprecation plan already exists for this entity.", "PLAN_ALREADY_EXISTS");

        long? successorEndpointId = null;
        if (request.SuccessorEndpointPublicId.HasValue)
        {
            // The successor is matched by public id and not-deleted only, with no filter on the
            // spec or project.
            var successor = await _dbContext.Endpoints
                .Where(e => e.PublicId == request.SuccessorEndpointPublicId.Value && !e.IsDeleted)
                .Select(e => new { e.Id })
                .FirstOrDefaultAsync(cancellationToken)
                ?? throw new NotFoundException("Successor endpoint not found.", "SUCCESSOR_NOT_FOUND");

            successorEndpointId = successor.Id;
        }

        // requireApproval is passed in so the plan's starting phase follows the policy;
        // SuccessorSpecPublicId is stored as given, without a lookup.
        var plan = DeprecationPlan.Create(
            request.EntityType,
            entityId,
            request.SunsetAt,
            project.OrganizationId,
            project.Id,
            successorEndpointId,
            request.SuccessorSpecPublicId,
            request.MigrationGuide,
            requireApproval);

        // Overrides are applied only when at least one of the five is supplied; the nullable
        // values go through as they are.
        if (request.EnableRateLimiting.HasValue || request.RateLimitReductionPercent.HasValue ||
            request.EnableWarningHeader.HasValue || request.AutoShutdown.HasValue ||
            request.SoftShutdownDays.HasValue)
        {
            plan.UpdateSunsetPolicy(
                request.EnableRateLimiting,
                request.RateLimitReductionPercent,
                request.EnableWarningHeader,
                request.AutoShutdown,
                request.SoftShutdownDays);
        }

        plan.SetCreated(request.CreatorUserId);
        _dbContext.DeprecationPlans.Add(plan);

        // A single save writes the new plan and any tracked deprecation of the version or endpoint
        // together.
        await _dbContext.SaveChangesAsync(cancellationToken);

        // Publishing runs after the commit, and errors are logged and swallowed, so the caller
        // still receives the saved plan even if no event went out.
        try
        {
            // Falls back from name to email to "Unknown", so the event always carries a non-null
            // creator name.
            var creatorName = _currentUser.Name ?? _currentUser.Email ?? "Unknown";
            var lifecycleEvent = requireApproval
                ? ApiDesignLifecycleEvent.DeprecationApprovalRequested(
                    project.OrganizationId,
                    project.Id,
                    request.CreatorUserId,
                    creatorName,
                    spec.PublicId,
                    spec.Name,
                    entityPublicId,
                    request.EntityType,
                    request.SunsetAt)
                : ApiDesignLifecycleEvent.DeprecationAnnounced(
                    project.OrganizationId,
                    project.Id,
                    request.CreatorUserId,
                    creatorName,
                    spec.PublicId,
                    spec.Name,
                    entityPublicId,
                    request.EntityType,
                    request.SunsetAt);

            await _publisher.Publish(lifecycleEvent, cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to publish deprecation lifecycle event");
        }

        // request.EntityPublicId equals the loaded entity's PublicId, since the entity was found
        // by that value.
        return ToDto(plan, request.EntityPublicId);
    }

    /// <summary>
    /// The phase enum name is lowercased, and SuccessorEndpoint?.PublicId yields null whenever the
    /// navigation is not populated on the plan.
    /// </summary>
    internal static DeprecationPlanDto ToDto(DeprecationPlan plan, Guid entityPublicId) => new(
        plan.PublicId,
        plan.EntityType,
        entityPublicId,
        plan.Phase.ToString().ToLowerInvariant(),
        plan.AnnouncedAt,
        plan.SunsetAt,
        plan.SuccessorEndpoint?.PublicId,
        plan.SuccessorSpecPublicId,
        plan.MigrationGuide,
        plan.EnableRateLimiting,
        plan.RateLimitReductionPercent,
        plan.EnableWarningHeader,
        plan.AutoShutdown,
        plan.SoftShutdownDays,
        plan.CreatedAt,
        plan.ModifiedAt,
        plan.ApprovedAt,
        plan.RejectedAt,
        plan.RejectionComment);
}
