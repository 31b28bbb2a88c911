/*
 * Looks up one SCIM group by public id inside a non-deleted organization found by slug, loads its
 * members with their users, and maps it to a SCIM resource. A missing organization throws
 * NotFoundException, while a missing or soft-deleted group yields null, so the two cases reach the
 * caller in different ways.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Identity.Application.Queries.Scim.GetScimGroup;
using Qualetro.Modules.Identity.Application.Queries.Scim.ListScimGroups;
using Qualetro.Modules.Identity.Contracts.Dtos;
using Qualetro.Modules.Identity.Domain.Entities;
using Qualetro.Modules.Identity.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Identity.Infrastructure.Handlers.Scim;

public class GetScimGroupQueryHandler : IQueryHandler<GetScimGroupQuery, ScimGroupResource>
{
    private readonly IdentityDbContext _dbContext;
    private readonly IScimBaseUrlProvider _baseUrlProvider;

    public GetScimGroupQueryHandler(IdentityDbContext dbContext, IScimBaseUrlProvider baseUrlProvider)
    {
        _dbContext = dbContext;
        _baseUrlProvider = baseUrlProvider;
    }

    public async Task<ScimGroupResource?> Handle(GetScimGroupQuery request, CancellationToken cancellationToken)
    {
        var organization = await _dbContext.Organizations.AsNoTracking()
            .FirstOrDefaultAsync(o => o.Slug == request.OrganizationSlug && !o.IsDeleted, cancellationToken)
            ?? throw new NotFoundException("Organization not found.", "ORGANIZATION_NOT_FOUND");

        // The three-level Include loads each member, its organization member and that member's
        // user, because the member projection below runs in memory on the loaded graph rather than
        // in the database.
        ScimGroup? group = await _dbContext.ScimGroups.AsNoTracking()
            .Include(g => g.Members)
                .ThenInclude(m => m.OrganizationMember)
                    .ThenInclude(om => om.User)
            .FirstOrDefaultAsync(g => g.OrganizationId == organization.Id && g.PublicId == request.GroupPublicId && !g.IsDeleted, cancellationToken);

        if (group is null) return null;

        // Each member becomes a pair of the organization member's public id and the user's email,
        // which the mapper receives alongside the group.
        List<(Guid, string)> groupMembers = group.Members
            .Select(m => (m.OrganizationMember.PublicId, m.OrganizationMember.User.Email))
            .ToList();

        return ScimGroupMapper.ToResource(group, groupMembers, _baseUrlProvider.GetBaseUrl(organization.Slug));
    }
}
