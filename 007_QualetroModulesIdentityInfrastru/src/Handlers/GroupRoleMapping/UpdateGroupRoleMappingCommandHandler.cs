/*
 * Applies a partial change to an existing group-to-role mapping inside one organization. The
 * handler resolves the organization and the mapping, then any new role or team, restricted to that
 * organization. It checks a changed name against the other mappings and passes the values to the
 * entity's Update method. ClearTeam is applied after Update. The mapping is then saved, reloaded
 * with its role and team, audited and returned as a DTO.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Identity.Application.Commands.UpdateGroupRoleMapping;
using Qualetro.Modules.Identity.Contracts;
using Qualetro.Modules.Identity.Contracts.Dtos;
using Qualetro.Modules.Identity.Domain.Entities;
using Qualetro.Modules.Identity.Infrastructure.Data;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Identity.Infrastructure.Handlers.GroupRoleMapping;

public class UpdateGroupRoleMappingCommandHandler : ICommandHandler<UpdateGroupRoleMappingCommand, GroupRoleMappingDto>
{
    private readonly IdentityDbContext _dbContext;
    private readonly ISecurityAuditService _auditService;

    public UpdateGroupRoleMappingCommandHandler(IdentityDbContext dbContext, ISecurityAuditService auditService)
    {
        _dbContext = dbContext;
        _auditService = auditService;
    }

    public async Task<GroupRoleMappingDto> Handle(UpdateGroupRoleMappingCommand request, CancellationToken cancellationToken)
    {
        var organization = await _dbContext.Organizations
                               .FirstOrDefaultAsync(o => o.PublicId == request.OrganizationPublicId, cancellationToken)
                           ?? throw new Shared.Exceptions.NotFoundException($"Organization with Id {request.OrganizationPublicId} not found.", "ORGANIZATION_NOT_FOUND");

        var mapping = await _dbContext.ScimGroupRoleMappings
                          .Include(m => m.CustomRole)
                          .Include(m => m.Team)
                          .FirstOrDefaultAsync(m => m.PublicId == request.MappingPublicId && m.OrganizationId == organization.Id, cancellationToken)
                      ?? throw new Shared.Exceptions.NotFoundException("Group role mapping not found.", "GROUP_MAPPING_NOT_FOUND");

        // newCustomRoleId stays null when no role public id is sent; a sent id that is not a role
        // of this organization throws CUSTOM_ROLE_NOT_FOUND.
        long? newCustomRoleId = null;
        if (request.CustomRolePublicId is not null)
        {
            var role = await _dbContext.CustomRoles
                           .FirstOrDefaultAsync(r => r.PublicId == request.CustomRolePublicId.Value && r.OrganizationId == organization.Id, cancellationToken)
                       ?? throw new Shared.Exceptions.NotFoundException("Custom role not found in this organization.", "CUSTOM_ROLE_NOT_FOUND");
            newCustomRoleId = role.Id;
        }

        long? newTeamId = null;
        // When ClearTeam is set the team lookup is skipped even if a TeamPublicId is also sent, so
        // an unknown team id does not fail the request in that case.
        if (request.TeamPublicId is not null && !request.ClearTeam)
        {
            var team = await _dbContext.Teams
                           .FirstOrDefaultAsync(t => t.PublicId == request.TeamPublicId.Value && t.OrganizationId == organization.Id, cancellationToken)
                       ?? throw new Shared.Exceptions.NotFoundException("Team not found in this organization.", "TEAM_NOT_FOUND");
            newTeamId = team.Id;
        }

        if (!string.IsNullOrWhiteSpace(request.ExternalGroupName))
        {
            var newName = request.ExternalGroupName.Trim();
            // A name equal to the current one ignoring case skips the query, so renaming "Admins"
            // to "ADMINS" runs no duplicate check; excluding mapping.Id keeps the mapping from
            // conflicting with itself.
            if (!string.Equals(newName, mapping.ExternalGroupName, StringComparison.OrdinalIgnoreCase))
            {
                var exists = await _dbContext.ScimGroupRoleMappings
                    .AnyAsync(m => m.OrganizationId == organization.Id && m.ExternalGroupName == newName && m.Id != mapping.Id, cancellationToken);
                if (exists)
                    throw new Shared.Exceptions.ConflictException($"A mapping for group '{newName}' already exists in this organization.", "GROUP_MAPPING_DUPLICATE");
            }
        }

        mapping.Update(
            externalGroupName: request.ExternalGroupName,
            externalGroupId: request.ExternalGroupId,
            customRoleId: newCustomRoleId,
            teamId: newTeamId,
            priority: request.Priority);

        // With ClearTeam set, newTeamId is always null, and this call runs after Update so the
        // team is removed in the same save.
        if (request.ClearTeam)
            mapping.ClearTeam();

        mapping.SetModified(request.UserId);
        await _dbContext.SaveChangesAsync(cancellationToken);

        // The reload with Include gives the audit details and ToDto the role and team as stored
        // after the save.
        mapping = await _dbContext.ScimGroupRoleMappings
            .Include(m => m.CustomRole)
            .Include(m => m.Team)
            .FirstAsync(m => m.Id == mapping.Id, cancellationToken);

        var reloaded = mapping;

        // Details come from the reloaded entity, for example "Admins->Editor priority=5", and the
        // entry is written only after a successful save.
        await _auditService.LogAsync(
            eventType: "sso.group_mapping_updated",
            action: "success",
            actor: request.UserId.ToString(),
            organizationId: organization.Id,
            targetEntityType: "ScimGroupRoleMapping",
            targetEntityId: mapping.PublicId.ToString(),
            details: $"{reloaded.ExternalGroupName}->{reloaded.CustomRole.Name} priority={reloaded.Priority}",
            cancellationToken: cancellationToken);

        return GroupRoleMappingMapper.ToDto(reloaded);
    }
}
