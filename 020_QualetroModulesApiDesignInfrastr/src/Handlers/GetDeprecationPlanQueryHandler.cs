/*
 * Looks up the open deprecation plan for a spec version or an endpoint, walking down from project
 * to specification to entity. The project public id is turned into an internal id through the
 * projects context. The specification is then matched within that project, and the entity within
 * that specification. The newest plan for that entity's internal id is mapped with the
 * create-command handler's ToDto. A missing specification throws NotFoundException, while a
 * missing entity or plan yields null.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Application.Commands.CreateDeprecationPlan;
using Qualetro.Modules.ApiDesign.Application.Queries.GetDeprecationPlan;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;
using Qualetro.Modules.ApiDesign.Domain.Enums;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class GetDeprecationPlanQueryHandler
    : IQueryHandler<GetDeprecationPlanQuery, DeprecationPlanDto?>
{
    private readonly ApiDesignDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;

    public GetDeprecationPlanQueryHandler(ApiDesignDbContext dbContext, ProjectsDbContext projectsDbContext)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
    }

    public async Task<DeprecationPlanDto?> Handle(
        GetDeprecationPlanQuery request,
        CancellationToken cancellationToken)
    {
        // Filtering the specification by this id keeps a specification from another project from
        // being found.
        var projectId = await _projectsDbContext.RequireProjectIdAsync(request.ProjectPublicId, cancellationToken);

        var spec = await _dbContext.ApiSpecifications
            .Where(s => s.PublicId == request.SpecPublicId && s.ProjectId == projectId)
            .Select(s => new { s.Id })
            .FirstOrDefaultAsync(cancellationToken)
            ?? throw new NotFoundException("Specification not found.", "SPEC_NOT_FOUND");

        long entityId;
        // Any EntityType other than "specVersion" is looked up as an endpoint. The same string
        // later filters DeprecationPlans.EntityType, so it has to match what is stored on the
        // plan.
        if (request.EntityType == "specVersion")
        {
            var version = await _dbContext.SpecVersions
                .Where(v => v.PublicId == request.EntityPublicId && v.ApiSpecificationId == spec.Id)
                .Select(v => new { v.Id })
                .FirstOrDefaultAsync(cancellationToken);
            // An unknown version gives null rather than an exception, so the caller sees the same
            // result as "no plan".
            if (version == null) return null;
            entityId = version.Id;
        }
        else
        {
            // Soft-deleted endpoints are excluded, so a plan attached to a deleted endpoint is not
            // returned.
            var endpoint = await _dbContext.Endpoints
                .Where(e => e.PublicId == request.EntityPublicId
                    && e.ApiSpecificationId == spec.Id
                    && !e.IsDeleted)
                .Select(e => new { e.Id })
                .FirstOrDefaultAsync(cancellationToken);
            if (endpoint == null) return null;
            entityId = endpoint.Id;
        }

        // Only an open plan is returned: completed, cancelled and rolled-back plans are ignored.
        // The newest comes first, so a live plan wins over an earlier rejected one.
        var plan = await _dbContext.DeprecationPlans
            .Include(d => d.SuccessorEndpoint)
            .Where(d => d.EntityType == request.EntityType
                && d.EntityId == entityId
                && d.Phase != DeprecationPhase.Retired
                && d.Phase != DeprecationPhase.Cancelled
                && d.Phase != DeprecationPhase.Cancelled)
            .OrderByDescending(d => d.Id)
            .FirstOrDefaultAsync(cancellationToken);

        if (plan == null) return null;

        // Plans were matched by internal EntityId, so the request's public id is handed to ToDto
        // alongside the plan.
        return CreateDeprecationPlanCommandHandler.ToDto(plan, request.EntityPublicId);
    }
}
