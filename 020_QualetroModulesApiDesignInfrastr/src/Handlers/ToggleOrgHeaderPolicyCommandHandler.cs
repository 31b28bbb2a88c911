/*
 * Switches one organization-level header policy on or off. Handle looks up a non-deleted policy by
 * its public id, requiring that it belongs to the request's organization and has the Organization
 * level. If none matches, it throws NotFoundException. Otherwise it sets the enabled flag and
 * modifier, saves, and clears the resolver's cached policies for the whole organization.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Application.Commands.ToggleOrgHeaderPolicy;
using Qualetro.Modules.ApiDesign.Application.Services;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;
using Qualetro.Modules.ApiDesign.Domain.Enums;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

/// <summary>
/// Handles toggling an org-level header policy on or off.
/// </summary>
public class ToggleOrgHeaderPolicyCommandHandler : ICommandHandler<ToggleOrgHeaderPolicyCommand>
{
    private readonly ApiDesignDbContext _dbContext;
    private readonly IHeaderPolicyResolver _resolver;

    public ToggleOrgHeaderPolicyCommandHandler(
        ApiDesignDbContext dbContext,
        IHeaderPolicyResolver resolver)
    {
        _dbContext = dbContext;
        _resolver = resolver;
    }

    public async Task Handle(ToggleOrgHeaderPolicyCommand request, CancellationToken cancellationToken)
    {
        var policy = await _dbContext.HeaderPolicies
            .FirstOrDefaultAsync(h =>
                h.PublicId == request.HeaderPolicyPublicId &&
                h.OrganizationId == request.OrganizationId &&
                h.Level == HeaderPolicyLevel.Organization &&
                !h.IsDeleted, cancellationToken)
            ?? throw new NotFoundException("Header policy not found.", "HEADER_POLICY_NOT_FOUND");

        policy.SetEnabled(request.IsEnabled);
        policy.SetModified(request.ModifierUserId);

        await _dbContext.SaveChangesAsync(cancellationToken);

        // Invalidation covers the whole organization and runs only after the save has completed
        // without throwing.
        _resolver.InvalidateCacheForOrganization(request.OrganizationId);
    }
}
