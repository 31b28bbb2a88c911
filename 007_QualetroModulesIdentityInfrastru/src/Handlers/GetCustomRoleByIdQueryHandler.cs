/*
 * Loads one custom role by public id within an organization and returns its details plus how many
 * organization members hold it. Two queries run in order: the role lookup, then a member count
 * keyed by the role's internal Id, which is only known once the role is found.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Identity.Application.Queries.GetCustomRoleById;
using Qualetro.Modules.Identity.Contracts.Dtos;
using Qualetro.Modules.Identity.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Identity.Infrastructure.Handlers;

public class GetCustomRoleByIdQueryHandler : IQueryHandler<GetCustomRoleByIdQuery, CustomRoleDetailDto>
{
    private readonly IdentityDbContext _dbContext;

    public GetCustomRoleByIdQueryHandler(IdentityDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public async Task<CustomRoleDetailDto> Handle(GetCustomRoleByIdQuery request, CancellationToken cancellationToken)
    {
        // The organization filter scopes the lookup and soft-deleted roles are excluded, so a role
        // from another organization or a deleted one is reported as not found.
        var role = await _dbContext.CustomRoles
            .AsNoTracking()
            .FirstOrDefaultAsync(r => r.PublicId == request.PublicId
                && r.OrganizationId == request.OrganizationId
                && !r.IsDeleted,
                cancellationToken);

        if (role == null)
            throw new NotFoundException("Custom role not found.", "CUSTOM_ROLE_NOT_FOUND");

        var memberCount = await _dbContext.OrganizationMembers
            .CountAsync(m => m.CustomRoleId == role.Id, cancellationToken);

        return new CustomRoleDetailDto(
            role.PublicId,
            role.Name,
            role.Description,
            role.Color,
            role.Permissions,
            memberCount,
            role.CreatedAt,
            role.ModifiedAt);
    }
}
