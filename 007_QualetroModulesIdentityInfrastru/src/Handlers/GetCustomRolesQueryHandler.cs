/*
 * Lists an organization's non-deleted custom roles sorted by name, each with its permissions,
 * permission count and member count. Everything is computed in one projected query, and an
 * organization with no roles yields an empty list rather than an error.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Identity.Application.Queries.GetCustomRoles;
using Qualetro.Modules.Identity.Contracts.Dtos;
using Qualetro.Modules.Identity.Infrastructure.Data;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Identity.Infrastructure.Handlers;

public class GetCustomRolesQueryHandler : IQueryHandler<GetCustomRolesQuery, IReadOnlyList<CustomRoleDto>>
{
    private readonly IdentityDbContext _dbContext;

    public GetCustomRolesQueryHandler(IdentityDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public async Task<IReadOnlyList<CustomRoleDto>> Handle(GetCustomRolesQuery request, CancellationToken cancellationToken)
    {
        // The member count is a correlated count inside the projection, so EF Core evaluates it
        // per role in the database instead of loading member rows.
        var roles = await _dbContext.CustomRoles
            .AsNoTracking()
            .Where(r => r.OrganizationId == request.OrganizationId && !r.IsDeleted)
            .OrderBy(r => r.Name)
            .Select(r => new CustomRoleDto(
                r.PublicId,
                r.Name,
                r.Description,
                r.Color,
                r.Permissions,
                r.Permissions.Count,
                _dbContext.OrganizationMembers.Count(m => m.CustomRoleId == r.Id),
                r.CreatedAt))
            .ToListAsync(cancellationToken);

        return roles;
    }
}
