/*
 * Lists the members of one organization, found by its public id, as MemberDto records sorted by
 * display name; both reads are untracked, and an unknown organization raises NotFoundException
 * rather than returning an empty list.
 */
using Microsoft.EntityFrameworkCore;
using MediatR;
using Qualetro.Modules.Identity.Application.Queries.GetOrganizationMembers;
using Qualetro.Modules.Identity.Contracts.Dtos;
using Qualetro.Modules.Identity.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Identity.Infrastructure.Handlers;

public class GetOrganizationMembersQueryHandler(IdentityDbContext dbContext)
    : IQueryHandler<GetOrganizationMembersQuery, IReadOnlyList<MemberDto>>, IRequestHandler<GetOrganizationMembersQuery, IReadOnlyList<MemberDto>>
{
    private readonly IdentityDbContext _dbContext = dbContext;
    public async Task<IReadOnlyList<MemberDto>> Handle(GetOrganizationMembersQuery request, CancellationToken cancellationToken)
    {
        // Gerenciamento de membros e perfis customizados
        var organization = await _dbContext.Organizations.AsNoTracking().FirstOrDefaultAsync(o => o.PublicId == request.OrganizationPublicId, cancellationToken);
        // The public id is resolved to the internal key first because members reference the
        // organization by Id, not PublicId.
        if (organization == null)
        {
            throw new NotFoundException("Organization not found.", "ORGANIZATION_NOT_FOUND");
        }

        var members = await _dbContext.OrganizationMembers.AsNoTracking()
            .Where(m => m.OrganizationId == organization.Id)
            .Include(m => m.User)
            .Include(m => m.CustomRole)
            .OrderBy(m => m.User.Name ?? m.User.Email)
            .Select(m => new MemberDto(
                m.PublicId,
                m.User.PublicId,
                m.User.Email,
                m.User.Name,
                m.User.AvatarUrl,
                m.Role,
                m.CustomRole != null ? m.CustomRole.PublicId : null,
                m.CustomRole != null ? m.CustomRole.Name : null,
                m.CreatedAt,
                m.User.LastLoginAt))
            .ToListAsync(cancellationToken);

        return members;
    }
}
