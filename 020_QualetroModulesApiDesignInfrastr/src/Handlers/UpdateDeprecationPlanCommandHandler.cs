/*
 * Applies a partial update to one deprecation plan and returns it as a DTO. The project public id
 * is resolved first, and that internal id scopes both the specification check and the plan lookup.
 * Plans that are no longer active are rejected before anything changes. After that, only the
 * fields the command actually supplies are applied. Changes are saved before the response is
 * built, because the DTO needs the plan's target public id and its current successor endpoint.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Application.Commands.CreateDeprecationPlan;
using Qualetro.Modules.ApiDesign.Application.Commands.UpdateDeprecationPlan;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class UpdateDeprecationPlanCommandHandler
    : ICommandHandler<UpdateDeprecationPlanCommand, DeprecationPlanDto>
{
    private readonly ApiDesignDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;

    public UpdateDeprecationPlanCommandHandler(
        ApiDesignDbContext dbContext,
        ProjectsDbContext projectsDbContext)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
    }

    public async Task<DeprecationPlanDto> Handle(
        UpdateDeprecationPlanCommand request,
        CancellationToken cancellationToken)
    {
        // The returned internal id is what both queries below compare against ProjectId, so a plan
        // from another project is reported as not found.
        var projectId = await _projectsDbContext.RequireProjectIdAsync(request.ProjectPublicId, cancellationToken);

        // Verify specification exists and belongs to the specified project
        var specificationExists = await _dbContext.ApiSpecifications
            .AnyAsync(s => s.PublicId == request.SpecPublicId && s.ProjectId == projectId, cancellationToken);

        if (!specificationExists)
        {
            throw new NotFoundException(
                "Specification not found.",
                "SPEC_NOT_FOUND");
        }

        var plan = await _dbContext.DeprecationPlans
            .Include(d => d.SuccessorEndpoint)
            .FirstOrDefaultAsync(d => d.PublicId == request.DeprecationPlanPublicId
                                && d.ProjectId == projectId, cancellationToken)
                ?? throw new NotFoundException("Deprecation plan not found.", "PLAN_NOT_FOUND");

        // This check runs before any mutation, so a rejected request leaves the plan untouched.
        if (!plan.IsActive)
        {
            throw new ConflictException(
                "Cannot update a retired or cancelled deprecation plan.",
                "PLAN_NOT_ACTIVE");
        }

        // A null or absent value means leave unchanged, so a command carrying only MigrationGuide
        // alters nothing else.
        if (request.SunsetAt.HasValue)
            plan.ExtendSunsetDate(request.SunsetAt.Value);

        if (request.MigrationGuide != null)
            plan.UpdateMigrationGuide(request.MigrationGuide);

        // The flag separates clearing from not touching the successor: true with no
        // SuccessorEndpointPublicId passes a null id, while false skips this block.
        if (request.UpdateSuccessor)
        {
            long? successorId = null;
            if (request.SuccessorEndpointPublicId.HasValue)
            {
                // Soft-deleted endpoints count as missing, and only Id is projected because that
                // is all UpdateSuccessor takes.
                var successor = await _dbContext.Endpoints
                    .Where(e => e.PublicId == request.SuccessorEndpointPublicId.Value && !e.IsDeleted)
                    .Select(e => new { e.Id })
                    .FirstOrDefaultAsync(cancellationToken)
                    ?? throw new NotFoundException("Successor endpoint not found.", "SUCCESSOR_NOT_FOUND");
                successorId = successor.Id;
            }
            plan.UpdateSuccessor(successorId, request.SuccessorSpecPublicId);
        }

        // UpdateSunsetPolicy is called only when at least one of the five values is set, and the
        // nullable values are passed through as they are.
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

        plan.SetModified(request.ModifierUserId);
        await _dbContext.SaveChangesAsync(cancellationToken);

        var entityPublicId = await ResolveEntityPublicIdAsync(plan, cancellationToken);
        // The Include above loaded the successor from before the update, so the navigation is
        // loaded again for the current SuccessorEndpointId before mapping.
        if (plan.SuccessorEndpointId.HasValue)
            await _dbContext.Entry(plan).Reference(d => d.SuccessorEndpoint).LoadAsync(cancellationToken);
        return CreateDeprecationPlanCommandHandler.ToDto(plan, entityPublicId);
    }

    /// <summary>
    /// EntityType "specVersion" looks in SpecVersions, and any other value is treated as an
    /// endpoint id. If no row matches, FirstOrDefaultAsync yields Guid.Empty.
    /// </summary>
    private async Task<Guid> ResolveEntityPublicIdAsync(DeprecationPlan plan, CancellationToken ct)
    {
        if (plan.EntityType == "specVersion")
        {
            return await _dbContext.SpecVersions
                .Where(v => v.Id == plan.EntityId)
                .Select(v => v.PublicId)
                .FirstOrDefaultAsync(ct);
        }

        // endpoint
        return await _dbContext.Endpoints
            .Where(e => e.Id == plan.EntityId)
            .Select(e => e.PublicId)
            .FirstOrDefaultAsync(ct);
    }
}
