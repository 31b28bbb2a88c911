/*
 * Creates a mapping from an external directory group name to a custom role, and optionally a team,
 * within one organization. The handler checks the name and resolves the organization by public id.
 * It then resolves the role and team, restricted to that organization, and rejects a name already
 * mapped there. After that it builds the entity, stamps the creator, saves, reloads the mapping
 * with its role and team, writes a security audit entry and returns the DTO built by
 * GroupRoleMappingMapper.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Identity.Application.Commands.CreateGroupRoleMapping;
using Qualetro.Modules.Identity.Contracts;
using Qualetro.Modules.Identity.Contracts.Dtos;
using Qualetro.Modules.Identity.Domain.Entities;
using Qualetro.Modules.Identity.Infrastructure.Data;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Identity.Infrastructure.Handlers.GroupRoleMapping;

public class CreateGroupRoleMappingCommandHandler : ICommandHandler<CreateGroupRoleMappingCommand, GroupRoleMappingDto>
{
    private readonly IdentityDbContext _dbContext;
    private readonly ISecurityAuditService _auditService;

    public CreateGroupRoleMappingCommandHandler(IdentityDbContext dbContext, ISecurityAuditService auditService)
    {
        _dbContext = dbContext;
        _auditService = auditService;
    }

    public async Task<GroupRoleMappingDto> Handle(CreateGroupRoleMappingCommand request, CancellationToken cancellationToken)
    {
        // A null, empty or whitespace-only name fails here, before any database query runs.
        if (string.IsNullOrWhiteSpace(request.ExternalGroupName))
            throw new Shared.Exceptions.ValidationException("External group name is required.", "GROUP_MAPPING_NAME_REQUIRED");

        var organization = await _dbContext.Organizations
                               .FirstOrDefaultAsync(o => o.PublicId == request.OrganizationPublicId, cancellationToken)
                           ?? throw new Shared.Exceptions.NotFoundException($"Organization with Id {request.OrganizationPublicId} not found.", "ORGANIZATION_NOT_FOUND");

        // Filtering on OrganizationId means a role public id from another organization is reported
        // as CUSTOM_ROLE_NOT_FOUND instead of being linked.
        var role = await _dbContext.CustomRoles
                       .FirstOrDefaultAsync(r => r.PublicId == request.CustomRolePublicId && r.OrganizationId == organization.Id, cancellationToken)
                   ?? throw new Shared.Exceptions.NotFoundException("Custom role not found in this organization.", "CUSTOM_ROLE_NOT_FOUND");

        // Without a TeamPublicId the mapping is stored with a null team; a supplied id must match
        // a team in the same organization or TEAM_NOT_FOUND is thrown.
        long? teamId = null;
        if (request.TeamPublicId is not null)
        {
            var team = await _dbContext.Teams
                           .FirstOrDefaultAsync(t => t.PublicId == request.TeamPublicId.Value && t.OrganizationId == organization.Id, cancellationToken)
                       ?? throw new Shared.Exceptions.NotFoundException("Team not found in this organization.", "TEAM_NOT_FOUND");
            teamId = team.Id;
        }

        // The duplicate check and the stored value both use the trimmed name, so "Admins "
        // conflicts with an existing "Admins".
        var trimmedName = request.ExternalGroupName.Trim();
        var exists = await _dbContext.ScimGroupRoleMappings
            .AnyAsync(m => m.OrganizationId == organization.Id && m.ExternalGroupName == trimmedName, cancellationToken);
        if (exists)
            throw new Shared.Exceptions.ConflictException($"A mapping for group '{trimmedName}' already exists in this organization.", "GROUP_MAPPING_DUPLICATE");

        var mapping = ScimGroupRoleMapping.Create(
            organization.Id,
            trimmedName,
            role.Id,
            request.ExternalGroupId,
            teamId,
            request.Priority);

        mapping.SetCreated(request.UserId);
        _dbContext.ScimGroupRoleMappings.Add(mapping);
        await _dbContext.SaveChangesAsync(cancellationToken);

        // Reloading with Include fills CustomRole and Team, which ToDto reads; CustomRole is
        // dereferenced there without a null check.
        var reloaded = await _dbContext.ScimGroupRoleMappings
            .Include(m => m.CustomRole)
            .Include(m => m.Team)
            .FirstAsync(m => m.Id == mapping.Id, cancellationToken);

        // Written only after SaveChangesAsync succeeds; for name Admins, role Editor and priority
        // 5 the details read "Admins->Editor priority=5".
        await _auditService.LogAsync(
            eventType: "sso.group_mapping_created",
            action: "success",
            actor: request.UserId.ToString(),
            organizationId: organization.Id,
            targetEntityType: "ScimGroupRoleMapping",
            targetEntityId: mapping.PublicId.ToString(),
            details: $"{trimmedName}->{role.Name} priority={request.Priority}",
            cancellationToken: cancellationToken);

        return GroupRoleMappingMapper.ToDto(reloaded);
    }
}
