/*
 * Looks up an organization invite by its token and maps it to a public DTO. The query bypasses the
 * context's global query filters, then applies its own check that the organization is not marked
 * deleted.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Identity.Application.Queries.GetInviteByToken;
using Qualetro.Modules.Identity.Contracts.Dtos;
using Qualetro.Modules.Identity.Domain.Entities;
using Qualetro.Modules.Identity.Domain.Enums;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;
using Qualetro.Modules.Identity.Infrastructure.Data;
using Qualetro.Shared.Authorization;

namespace Qualetro.Modules.Identity.Infrastructure.Handlers;

public class GetInviteByTokenQueryHandler : IQueryHandler<GetInviteByTokenQuery, InvitePublicDto>
{
    private readonly IdentityDbContext _dbContext;

    public GetInviteByTokenQueryHandler(IdentityDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public async Task<InvitePublicDto> Handle(GetInviteByTokenQuery request, CancellationToken cancellationToken)
    {
        // Because IgnoreQueryFilters drops every global filter, the IsDeleted check on the
        // organization must stay in the predicate. AsNoTracking fits because the entity is only
        // read.
        var invite = await _dbContext.OrganizationInvites
            .IgnoreQueryFilters()
            .AsNoTracking()
            .Include(i => i.Organization)
            .Include(i => i.CustomRole) // Include Custom Role definition for the name
            .FirstOrDefaultAsync(i => i.Token == request.Token && !i.Organization.IsDeleted, cancellationToken);

        // An unknown token and a deleted organization both end here with the same INVITE_NOT_FOUND
        // error.
        if (invite == null)
            throw new NotFoundException("Invite not found.", "INVITE_NOT_FOUND");

        // With filters off, a deleted custom role still loads, so its name is hidden explicitly.
        return new InvitePublicDto(
            OrganizationName: invite.Organization.Name,
            OrganizationLogoUrl: invite.Organization.LogoUrl,
            Role: invite.Role,
            Status: invite.Status,
            ExpiresAt: invite.ExpiresAt,
            CanBeAccepted: invite.CanBeAccepted,
            Email: invite.Email,
            CustomRoleName: invite.CustomRole is not null && !invite.CustomRole.IsDeleted
                ? invite.CustomRole.Name
                : null);
    }
}
