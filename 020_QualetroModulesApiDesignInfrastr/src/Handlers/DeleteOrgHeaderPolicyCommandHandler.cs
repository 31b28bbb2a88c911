/*
 * Deletes an organization-level header policy and then clears the resolver's cached policies for
 * that organization.
 */
using Qualetro.Modules.ApiDesign.Application.Commands.DeleteOrgHeaderPolicy;
using Qualetro.Modules.ApiDesign.Application.Services;
using Qualetro.Shared.Exceptions;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Domain.Enums;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class DeleteOrgHeaderPolicyCommandHandler : ICommandHandler<DeleteOrgHeaderPolicyCommand>
{
    private readonly ApiDesignDbContext _dbContext;
    private readonly IHeaderPolicyResolver _resolver;

    public DeleteOrgHeaderPolicyCommandHandler(ApiDesignDbContext dbContext, IHeaderPolicyResolver resolver)
    {
        _dbContext = dbContext;
        _resolver = resolver;
    }

    public async Task Handle(DeleteOrgHeaderPolicyCommand request, CancellationToken cancellationToken)
    {
        // Requiring Level to be Organization keeps policies of any other level out of the match.
        // Already deleted policies are excluded, so a second call throws HEADER_POLICY_NOT_FOUND.
        var policy = await _dbContext.HeaderPolicies
            .FirstOrDefaultAsync(h => h.PublicId == request.HeaderPolicyPublicId && h.OrganizationId == request.OrganizationId && h.Level == HeaderPolicyLevel.Organization && !h.IsDeleted, cancellationToken);
        if (policy == null)
            throw new NotFoundException("Header policy not found.", "HEADER_POLICY_NOT_FOUND");

        policy.Delete(request.DeleterUserId);
        await _dbContext.SaveChangesAsync(cancellationToken);

        // The cache is cleared by organization id, where the specification-level handler clears by
        // specification id. It runs only after SaveChangesAsync returns, so a failed save leaves
        // the cache untouched.
        _resolver.InvalidateCacheForOrganization(request.OrganizationId);
    }
}
