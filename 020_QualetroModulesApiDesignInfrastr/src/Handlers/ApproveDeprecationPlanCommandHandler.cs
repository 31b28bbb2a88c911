/*
 * Approves a pending API deprecation plan and marks its target, either a spec version or an
 * endpoint, as deprecated. The handler resolves the project by public id and scopes the
 * specification and plan lookups to that project's internal id. It then updates the tracked
 * entities and saves them all in one SaveChangesAsync call. After the save, it publishes a
 * lifecycle event and returns the plan as a DTO.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Qualetro.Modules.ApiDesign.Application.Commands.ApproveDeprecationPlan;
using Qualetro.Modules.ApiDesign.Application.Commands.CreateDeprecationPlan;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Domain.Events;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Identity.Contracts;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class ApproveDeprecationPlanCommandHandler(
    ApiDesignDbContext dbContext,
    ProjectsDbContext projectsDbContext,
    IPublisher publisher,
    ICurrentUserService currentUser,
    ILogger<ApproveDeprecationPlanCommandHandler> logger)
    : ICommandHandler<ApproveDeprecationPlanCommand, DeprecationPlanDto>
{
    public async Task<DeprecationPlanDto> Handle(
        ApproveDeprecationPlanCommand request,
        CancellationToken cancellationToken)
    {
        // Only the internal id and organization id are projected. The id scopes every later
        // lookup, and the organization id is needed for the event.
        var project = await projectsDbContext.Projects
                          .Where(p => p.PublicId == request.ProjectPublicId)
                          .Select(p => new { p.Id, p.OrganizationId })
                          .FirstOrDefaultAsync(cancellationToken)
                      ?? throw new NotFoundException("Project not found.", "PROJECT_NOT_FOUND");

        // The specification is used only for its public id and name in the event. It must still
        // exist within the project, or the handler throws before anything changes.
        var spec = await dbContext.ApiSpecifications
                             .Where(s => s.PublicId == request.SpecPublicId && s.ProjectId == project.Id)
                             .Select(s => new { s.Id, s.Name, s.PublicId })
                             .FirstOrDefaultAsync(cancellationToken)
                     ?? throw new NotFoundException("Specification not found.", "SPEC_NOT_FOUND");

        var plan = await dbContext.DeprecationPlans
                       .Include(d => d.SuccessorEndpoint)
                       .FirstOrDefaultAsync(
                           d => d.PublicId == request.DeprecationPlanPublicId && d.ProjectId == project.Id,
                           cancellationToken)
                   ?? throw new NotFoundException("Deprecation plan not found.", "PLAN_NOT_FOUND");

        // Re-approving a plan, or approving one in any other phase, is rejected as a conflict
        // rather than applied again.
        if (plan.Phase != Domain.Enums.DeprecationPhase.PendingApproval)
            throw new ConflictException("Deprecation plan is not pending approval.", "PLAN_NOT_PENDING");

        // These changes exist only in the change tracker until the save below. If a later lookup
        // or check throws, nothing is persisted.
        plan.Approve(request.ApproverUserId);
        plan.SetModified(request.ApproverUserId);

        Guid? specVersionPublicId = null;
        Guid entityPublicId;
        // Only the exact string "specVersion" selects the version branch. Every other entity type
        // is treated as an endpoint id.
        if (plan.EntityType == "specVersion")
        {
            var specVersion = await dbContext.SpecVersions
                                  .FirstOrDefaultAsync(v => v.Id == plan.EntityId, cancellationToken)
                              ?? throw new NotFoundException("Version not found.", "VERSION_NOT_FOUND");

            // Checked after approval in memory, but before saving, so an unpublished version
            // blocks the whole approval.
            if (specVersion.Status != Domain.Enums.VersionStatus.Published)
                throw new ConflictException("Only published versions can be deprecated.", "VERSION_NOT_PUBLISHED");

            specVersion.Deprecate();
            specVersion.SetModified(request.ApproverUserId);
            entityPublicId = specVersion.PublicId;
            specVersionPublicId = specVersion.PublicId;
        }
        else
        {
            // Soft-deleted endpoints are skipped, so a plan pointing at a deleted endpoint fails
            // with not found.
            var endpoint = await dbContext.Endpoints
                               .FirstOrDefaultAsync(
                                   e => e.Id == plan.EntityId && !e.IsDeleted,
                                   cancellationToken)
                           ?? throw new NotFoundException("Endpoint not found.", "ENDPOINT_NOT_FOUND");

            endpoint.SetDeprecated(true);
            endpoint.SetModified(request.ApproverUserId);
            entityPublicId = endpoint.PublicId;
        }

        // The plan and its target entity are committed together in this single save.
        await dbContext.SaveChangesAsync(cancellationToken);

        // Publishing happens after the commit, and a failure is only logged, so the approval
        // stands even if no event goes out.
        try
        {
            // The actor name falls back from name, to email, to "Unknown".
            var actorName = currentUser.Name ?? currentUser.Email ?? "Unknown";
            await publisher.Publish(ApiDesignLifecycleEvent.DeprecationAnnounced(
                project.OrganizationId,
                project.Id,
                request.ApproverUserId,
                actorName,
                spec.PublicId,
                spec.Name,
                specVersionPublicId,
                plan.EntityType,
                plan.SunsetAt),
                cancellationToken);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to publish deprecation.announced lifecycle event after approval");
        }

        return CreateDeprecationPlanCommandHandler.ToDto(plan, entityPublicId);
    }
}
