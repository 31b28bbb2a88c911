/*
 * Lists the group-to-role mappings of one organization as DTOs, and holds the mapper that the
 * create and update handlers also use. An unknown organization public id throws
 * ORGANIZATION_NOT_FOUND. An organization with no mappings yields an empty list.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Identity.Application.Queries.GetGroupRoleMappings;
using Qualetro.Modules.Identity.Contracts.Dtos;
using Qualetro.Modules.Identity.Domain.Entities;
using Qualetro.Modules.Identity.Infrastructure.Data;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Identity.Infrastructure.Handlers.GroupRoleMapping;

public class GetGroupRoleMappingsQueryHandler : IQueryHandler<GetGroupRoleMappingsQuery, IReadOnlyList<GroupRoleMappingDto>>
{
    private readonly IdentityDbContext _dbContext;

    public GetGroupRoleMappingsQueryHandler(IdentityDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public async Task<IReadOnlyList<GroupRoleMappingDto>> Handle(GetGroupRoleMappingsQuery request, CancellationToken cancellationToken)
    {
        var organization = await _dbContext.Organizations
                               .FirstOrDefaultAsync(o => o.PublicId == request.OrganizationPublicId, cancellationToken)
                           ?? throw new Shared.Exceptions.NotFoundException($"Organization with Id {request.OrganizationPublicId} not found.", "ORGANIZATION_NOT_FOUND");

        // Highest priority comes first and ties are ordered by group name: priorities 10, 5, 5 for
        // groups Zeta, Beta, Alpha return Zeta, Alpha, Beta.
        var mappings = await _dbContext.ScimGroupRoleMappings
            .Where(m => m.OrganizationId == organization.Id)
            .Include(m => m.CustomRole)
            .Include(m => m.Team)
            .OrderByDescending(m => m.Priority)
            .ThenBy(m => m.ExternalGroupName)
            .ToListAsync(cancellationToken);

        return mappings.Select(GroupRoleMappingMapper.ToDto).ToList();
    }
}

/// <summary>
/// ToDto needs CustomRole loaded because it reads it unguarded, while a missing Team just gives a
/// null team id and name; each caller in these handlers loads both with Include.
/// </summary>
internal static class GroupRoleMappingMapper
{
    public static GroupRoleMappingDto ToDto(ScimGroupRoleMapping mapping)
    {
        return new GroupRoleMappingDto(
            mapping.PublicId,
            mapping.ExternalGroupName,
            mapping.ExternalGroupId,
            mapping.CustomRole.PublicId,
            mapping.CustomRole.Name,
            mapping.CustomRole.Color,
            mapping.Team?.PublicId,
            mapping.Team?.Name,
            mapping.Priority,
            mapping.CreatedAt);
    }
}
