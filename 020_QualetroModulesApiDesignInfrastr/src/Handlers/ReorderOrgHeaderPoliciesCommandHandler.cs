/*
 * Reorders an organization's organization-level header policies using the request's ordered list
 * of public ids, where position i becomes priority i. It loads the policies, updates them in
 * memory, saves once, and then clears the resolver's cache for the whole organization.
 */
using Microsoft.EntityFrameworkCore;
using MediatR;

using Qualetro.Modules.ApiDesign.Application.Commands.ReorderOrgHeaderPolicies;
using Qualetro.Modules.ApiDesign.Application.Services;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Modules.ApiDesign.Domain.Enums;
namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;
public class ReorderOrgHeaderPoliciesCommandHandler : ICommandHandler<ReorderOrgHeaderPoliciesCommand>
{
    private readonly ApiDesignDbContext _dbContext;
    private readonly IHeaderPolicyResolver _resolver;
    public ReorderOrgHeaderPoliciesCommandHandler(ApiDesignDbContext dbContext, IHeaderPolicyResolver resolver)
    {
        _dbContext = dbContext;
        _resolver = resolver;
    }
    public async Task Handle(ReorderOrgHeaderPoliciesCommand request, CancellationToken cancellationToken)
    {
        // Only organization-level, non-deleted policies are loaded. Ids of project- or
        // specification-level policies therefore match nothing and are ignored.
        List<HeaderPolicy> policies = await _dbContext.HeaderPolicies.Where((HeaderPolicy h) => h.OrganizationId == request.OrganizationId && h.Level == HeaderPolicyLevel.Organization && !h.IsDeleted).ToListAsync(cancellationToken);
        // If an id appears twice, the later index is applied last. Unknown ids change nothing.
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
        // This is called only after a successful save, so an exception during saving skips
        // invalidation.
        _resolver.InvalidateCacheForOrganization(request.OrganizationId);
    }
}
