/*
 * Returns the organizations a user belongs to, with the member's role and effective permissions,
 * sorted by organization name. One query joins the user's memberships to organizations that are
 * not deleted. A second query loads permissions for the custom roles those memberships reference.
 * It runs only when at least one such role id exists. Each row then becomes a DTO, with its
 * permissions chosen by ResolvePermissions.
 */
using Qualetro.Modules.Identity.Application.Queries.GetMyOrganizations;
using Qualetro.Modules.Identity.Contracts.Dtos;
using Qualetro.Modules.Identity.Domain.Entities;
using Qualetro.Modules.Identity.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Identity.Infrastructure.Handlers;

public class GetMyOrganizationsQueryHandler : IQueryHandler<GetMyOrganizationsQuery, IReadOnlyList<OrganizationWithRoleDto>>
{
    private readonly IdentityDbContext _dbContext;

    public GetMyOrganizationsQueryHandler(IdentityDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public async Task<IReadOnlyList<OrganizationWithRoleDto>> Handle(GetMyOrganizationsQuery request, CancellationToken cancellationToken)
    {
        // IgnoreQueryFilters turns off the context's global filters, so the explicit IsDeleted
        // checks on organizations here and on custom roles below are what exclude deleted rows.
        // Memberships get no deletion check. Sorting happens in the database, so name order
        // follows its collation.
        var rows = await _dbContext.OrganizationMembers
            .AsNoTracking()
            .IgnoreQueryFilters()
            .Where(m => m.UserId == request.UserId)
            .Join(
                _dbContext.Organizations.Where(o => !o.IsDeleted),
                m => m.OrganizationId,
                o => o.Id,
                (m, o) => new
                {
                    o.PublicId,
                    o.Name,
                    o.Slug,
                    o.Description,
                    o.LogoUrl,
                    o.UsageType,
                    o.CreatedAt,
                    o.Region,
                    Role = m.Role,
                    CustomRoleId = m.CustomRoleId
                })
            .OrderBy(x => x.Name)
            .ToListAsync(cancellationToken);

        // Collect custom role ids used by these memberships and load their permissions.
        var customRoleIds = rows
            .Where(x => x.CustomRoleId.HasValue)
            .Select(x => x.CustomRoleId!.Value)
            .Distinct()
            .ToList();

        // With no custom role ids the lookup is skipped, avoiding an empty IN query. A referenced
        // role that is deleted or absent gets no dictionary entry.
        Dictionary<long, IReadOnlyList<string>> customRolePermissions = customRoleIds.Count == 0
            ? new Dictionary<long, IReadOnlyList<string>>()
            : await _dbContext.CustomRoles
                .AsNoTracking()
                .IgnoreQueryFilters()
                .Where(r => customRoleIds.Contains(r.Id) && !r.IsDeleted)
                .Select(r => new { r.Id, r.Permissions })
                .ToDictionaryAsync(r => r.Id, r => (IReadOnlyList<string>)r.Permissions, cancellationToken);

        // Rows keep their name order. Rows sharing a custom role receive the same permission list
        // instance from the dictionary.
        return rows.Select(x => new OrganizationWithRoleDto(
            x.PublicId,
            x.Name,
            x.Slug,
            x.Description,
            x.LogoUrl,
            x.UsageType,
            x.CreatedAt,
            x.Region,
            x.Role,
            ResolvePermissions(x.Role, x.CustomRoleId, customRolePermissions))).ToList();
    }

    // Members with a custom role carry the assigned CustomRole's permissions (none if it
    // is missing); everyone else uses the canonical RolePermissions mapping.
    private static IReadOnlyList<string> ResolvePermissions(
        MemberRole role,
        long? customRoleId,
        IReadOnlyDictionary<long, IReadOnlyList<string>> customRolePermissions)
    {
        // For example, a Custom member whose role id 5 points to a deleted role, or whose id is
        // null, gets an empty array.
        if (role == MemberRole.Custom)
            return customRoleId.HasValue && customRolePermissions.TryGetValue(customRoleId.Value, out var customPerms)
                ? customPerms
                : Array.Empty<string>();

        // Non-custom roles get a fresh list copied from RolePermissions on every call.
        return RolePermissions.GetPermissions(role).ToList();
    }
}
