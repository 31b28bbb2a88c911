/*
 * Reorders the project-level header policies of one project within an organization. The project's
 * public id is resolved to its internal id, and that id both filters the policies and selects the
 * cache entry to clear. As in the other reorder handlers, list position becomes priority, the
 * changes are saved together, and the cache is invalidated afterward.
 */
using Microsoft.EntityFrameworkCore;
using MediatR;

using Qualetro.Modules.ApiDesign.Application.Commands.ReorderProjectHeaderPolicies;
using Qualetro.Modules.ApiDesign.Application.Services;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Modules.ApiDesign.Domain.Enums;
namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;
public class ReorderProjectHeaderPoliciesCommandHandler : ICommandHandler<ReorderProjectHeaderPoliciesCommand>
{
    private readonly ApiDesignDbContext _dbContext;

    private readonly ProjectsDbContext _projectsDbContext;
    private readonly IHeaderPolicyResolver _resolver;
    public ReorderProjectHeaderPoliciesCommandHandler(ApiDesignDbContext dbContext, ProjectsDbContext projectsDbContext, IHeaderPolicyResolver resolver)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
        _resolver = resolver;
    }
    public async Task Handle(ReorderProjectHeaderPoliciesCommand request, CancellationToken cancellationToken)
    {
        long projectId = await _projectsDbContext.RequireProjectIdAsync(request.ProjectPublicId, request.OrganizationId, cancellationToken);
        long id = projectId;
        // The Level filter keeps specification-level policies that share this ProjectId out of the
        // reorder, even when the request lists their ids.
        List<HeaderPolicy> policies = await _dbContext.HeaderPolicies.Where((HeaderPolicy h) => h.ProjectId == id && h.Level == HeaderPolicyLevel.Project && !h.IsDeleted).ToListAsync(cancellationToken);
        // For example, ids [X, Y] give X priority 0 and Y priority 1. Any listed id not among the
        // loaded policies is skipped without error, and unlisted policies keep their previous
        // priorities.
        for (int i = 0; i < request.HeaderPolicyPublicIds.Count; i++)
        {
            Guid policyPublicId = request.HeaderPolicyPublicIds[i];
            HeaderPolicy? policy = policies.FirstOrDefault((HeaderPolicy p) => p.PublicId == policyPublicId);
            if (policy != null)
            {
                policy.UpdatePriority(i);
                policy.SetModified(request.ModifierUserId);
            }
        }
        await _dbContext.SaveChangesAsync(cancellationToken);
        // The resolver is cleared for the project only after the new priorities are saved.
        _resolver.InvalidateCacheForProject(id);
    }
}
