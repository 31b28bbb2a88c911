/*
 * Returns up to 100 pending invites of one organization, looked up by its public id, as InviteDto
 * records carrying inviter display names. The organization is read first, and a NotFoundException
 * is thrown if it is absent. Its invites are then projected without change tracking. All inviting
 * users are loaded in one lookup, and their names are joined in memory.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Identity.Application.Queries.GetOrganizationInvites;
using Qualetro.Modules.Identity.Contracts.Dtos;
using Qualetro.Modules.Identity.Domain.Enums;
using Qualetro.Modules.Identity.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Identity.Infrastructure.Handlers;

public class GetOrganizationInvitesQueryHandler
    : IQueryHandler<GetOrganizationInvitesQuery, IReadOnlyList<InviteDto>>
{
    private readonly IdentityDbContext _dbContext;

    public GetOrganizationInvitesQueryHandler(IdentityDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public async Task<IReadOnlyList<InviteDto>> Handle(
        GetOrganizationInvitesQuery request,
        CancellationToken cancellationToken)
    {
        // The internal Id found here, not the public id, is what filters the invite query below.
        var organization = await _dbContext.Organizations
            .AsNoTracking()
            .FirstOrDefaultAsync(o => o.PublicId == request.OrganizationPublicId, cancellationToken);

        if (organization == null)
            throw new NotFoundException("Organization not found.", "ORGANIZATION_NOT_FOUND");

        // Only Pending invites are returned, newest CreatedAt first and at most 100. The
        // projection gives null for both custom role fields when the invite has no custom role.
        var invites = await _dbContext.OrganizationInvites
            .AsNoTracking()
            .Where(i => i.OrganizationId == organization.Id && i.Status == InviteStatus.Pending)
            .OrderByDescending(i => i.CreatedAt)
            .Take(100)
            .Select(i => new
            {
                i.PublicId,
                i.Email,
                i.Role,
                i.Status,
                i.ExpiresAt,
                i.CreatedAt,
                i.InvitedBy,
                CustomRolePublicId = i.CustomRole != null ? (Guid?)i.CustomRole.PublicId : null,
                CustomRoleName = i.CustomRole != null ? i.CustomRole.Name : null
            })
            .ToListAsync(cancellationToken);

        // Resolve inviter names
        var inviterIds = invites.Select(i => i.InvitedBy).Distinct().ToList();
        // Distinct inviter ids keep this to one query. A user whose Name is null is shown by
        // Email.
        var inviters = await _dbContext.Users
            .AsNoTracking()
            .Where(u => inviterIds.Contains(u.Id))
            .ToDictionaryAsync(u => u.Id, u => u.Name ?? u.Email, cancellationToken);

        // An inviter id with no matching user yields a null inviter name rather than an error.
        return invites.Select(i => new InviteDto(
            i.PublicId,
            i.Email,
            i.Role,
            i.Status,
            i.ExpiresAt,
            i.CreatedAt,
            inviters.GetValueOrDefault(i.InvitedBy),
            i.CustomRolePublicId,
            i.CustomRoleName
        )).ToList();
    }
}
