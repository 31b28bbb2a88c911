/*
 * Reorders the header policies of one API specification within a project. The request's ordered
 * list of policy public ids becomes their priorities, starting at 0. The project id is resolved
 * first, then the specification is looked up within it. Its non-deleted policies are changed in
 * memory and saved in one call, and only after that is the resolver's cache for the specification
 * cleared.
 */
using Microsoft.EntityFrameworkCore;
using MediatR;

using Qualetro.Modules.ApiDesign.Application.Commands.ReorderHeaderPolicies;
using Qualetro.Modules.ApiDesign.Application.Services;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;
namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;
public class ReorderHeaderPoliciesCommandHandler : ICommandHandler<ReorderHeaderPoliciesCommand>
{
    private readonly ApiDesignDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;
    private readonly IHeaderPolicyResolver _resolver;
    public ReorderHeaderPoliciesCommandHandler(ApiDesignDbContext dbContext, ProjectsDbContext projectsDbContext, IHeaderPolicyResolver resolver)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
        _resolver = resolver;
    }
    public async Task Handle(ReorderHeaderPoliciesCommand request, CancellationToken cancellationToken)
    {
        long projectId = await _projectsDbContext.RequireProjectIdAsync(request.ProjectPublicId, request.OrganizationId, cancellationToken);
        // Filtering on projectId as well as the public id means a specification belonging to
        // another project is reported as not found.
        var spec = await _dbContext.ApiSpecifications.Where(s => s.PublicId == request.SpecPublicId && s.ProjectId == projectId).Select(s => new { s.Id }).FirstOrDefaultAsync(cancellationToken);
        if (spec == null) throw new NotFoundException("API Specification not found.", "SPEC_NOT_FOUND");
        List<HeaderPolicy> policies = await _dbContext.HeaderPolicies.Where(h => h.ApiSpecificationId == (long?)spec.Id && !h.IsDeleted).ToListAsync(cancellationToken);
        // Each id's index becomes its priority: for [C, A, B], C gets 0, A gets 1 and B gets 2.
        // Ids that match no loaded policy are skipped. Loaded policies left out of the list keep
        // their old priority.
        for (int i = 0; i < request.HeaderPolicyPublicIds.Count; i++)
        {
            Guid policyPublicId = request.HeaderPolicyPublicIds[i];
            HeaderPolicy? policy = policies.FirstOrDefault(p => p.PublicId == policyPublicId);
            if (policy != null) { policy.UpdatePriority(i); policy.SetModified(request.ModifierUserId); }
        }
        await _dbContext.SaveChangesAsync(cancellationToken);
        // This runs after the save, so a failed save leaves the cache untouched.
        _resolver.InvalidateCache(spec.Id);
    }
}
