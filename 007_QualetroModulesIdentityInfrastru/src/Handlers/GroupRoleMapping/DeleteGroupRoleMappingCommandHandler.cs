/*
 * Removes a group-to-role mapping by its public id within one organization and records a security
 * audit entry. The mapping is looked up only under the organization resolved from the request. A
 * mapping id that belongs to another organization therefore gives GROUP_MAPPING_NOT_FOUND, and an
 * unknown organization gives ORGANIZATION_NOT_FOUND.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Identity.Application.Commands.DeleteGroupRoleMapping;
using Qualetro.Modules.Identity.Contracts;
using Qualetro.Modules.Identity.Infrastructure.Data;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Identity.Infrastructure.Handlers.GroupRoleMapping;

public class DeleteGroupRoleMappingCommandHandler : ICommandHandler<DeleteGroupRoleMappingCommand>
{
    private readonly IdentityDbContext _dbContext;
    private readonly ISecurityAuditService _auditService;

    public DeleteGroupRoleMappingCommandHandler(IdentityDbContext dbContext, ISecurityAuditService auditService)
    {
        _dbContext = dbContext;
        _auditService = auditService;
    }

    public async Task Handle(DeleteGroupRoleMappingCommand request, CancellationToken cancellationToken)
    {
        var organization = await _dbContext.Organizations
                               .FirstOrDefaultAsync(o => o.PublicId == request.OrganizationPublicId, cancellationToken)
                           ?? throw new Shared.Exceptions.NotFoundException($"Organization with Id {request.OrganizationPublicId} not found.", "ORGANIZATION_NOT_FOUND");

        var mapping = await _dbContext.ScimGroupRoleMappings
                          .FirstOrDefaultAsync(m => m.PublicId == request.MappingPublicId && m.OrganizationId == organization.Id, cancellationToken)
                      ?? throw new Shared.Exceptions.NotFoundException("Group role mapping not found.", "GROUP_MAPPING_NOT_FOUND");

        // Removal goes through the entity's Delete method with the acting user rather than
        // removing the entity from the DbSet; SetModified then stamps the same user before the
        // single save.
        mapping.Delete(request.UserId);
        mapping.SetModified(request.UserId);
        await _dbContext.SaveChangesAsync(cancellationToken);

        // The audit entry is written after the save, so a failed save leaves no entry; its details
        // hold just the group name.
        await _auditService.LogAsync(
            eventType: "sso.group_mapping_deleted",
            action: "success",
            actor: request.UserId.ToString(),
            organizationId: organization.Id,
            targetEntityType: "ScimGroupRoleMapping",
            targetEntityId: mapping.PublicId.ToString(),
            details: mapping.ExternalGroupName,
            cancellationToken: cancellationToken);
    }
}
