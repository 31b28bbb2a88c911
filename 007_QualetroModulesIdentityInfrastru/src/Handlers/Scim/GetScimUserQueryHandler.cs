/*
 * Resolves a SCIM user, which is an organization member together with its user record, by member
 * public id within a non-deleted organization found by slug, and maps it to a SCIM resource using
 * that organization's base URL. An unknown organization throws NotFoundException, while an unknown
 * member returns null.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Identity.Application.Queries.Scim.GetScimUser;
using Qualetro.Modules.Identity.Contracts.Dtos;
using Qualetro.Modules.Identity.Domain.Entities;
using Qualetro.Modules.Identity.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Identity.Infrastructure.Handlers.Scim;

public class GetScimUserQueryHandler : IQueryHandler<GetScimUserQuery, ScimUserResource>
{
    private readonly IdentityDbContext _dbContext;
    private readonly IScimBaseUrlProvider _baseUrlProvider;

    public GetScimUserQueryHandler(IdentityDbContext dbContext, IScimBaseUrlProvider baseUrlProvider)
    {
        _dbContext = dbContext;
        _baseUrlProvider = baseUrlProvider;
    }

    public async Task<ScimUserResource?> Handle(GetScimUserQuery request, CancellationToken cancellationToken)
    {
        var organization = await _dbContext.Organizations.AsNoTracking()
            .FirstOrDefaultAsync(o => o.Slug == request.OrganizationSlug && !o.IsDeleted, cancellationToken)
            ?? throw new NotFoundException("Organization not found.", "ORGANIZATION_NOT_FOUND");

        // Only the organization and the public id are matched here; User is included because the
        // mapper is given both the user and the member.
        OrganizationMember? member = await _dbContext.OrganizationMembers.AsNoTracking()
            .Include(m => m.User)
            .FirstOrDefaultAsync(m => m.OrganizationId == organization.Id && m.PublicId == request.MemberPublicId, cancellationToken);

        if (member is null) return null;

        return ScimUserMapper.ToResource(member.User, member, _baseUrlProvider.GetBaseUrl(organization.Slug));
    }
}
