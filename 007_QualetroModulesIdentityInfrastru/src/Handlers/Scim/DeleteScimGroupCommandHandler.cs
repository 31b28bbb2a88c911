/*
 * Soft-deletes a SCIM group within an organization found by slug, then writes an audit entry. Both
 * lookups skip rows already marked deleted, so a second delete of the same group gets not-found
 * and logs nothing. The Unit result signals completion with no payload.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Identity.Application.Commands.Scim.DeleteScimGroup;
using Qualetro.Modules.Identity.Contracts;
using Qualetro.Modules.Identity.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Identity.Infrastructure.Handlers.Scim;

/// <summary>
/// Soft-deletes a SCIM Group. A group that is missing or already deleted yields a not-found error.
/// </summary>
public class DeleteScimGroupCommandHandler : ICommandHandler<DeleteScimGroupCommand, Unit>
{
    private readonly IdentityDbContext _dbContext;
    private readonly ISecurityAuditService _auditService;

    public DeleteScimGroupCommandHandler(IdentityDbContext dbContext, ISecurityAuditService auditService)
    {
        _dbContext = dbContext;
        _auditService = auditService;
    }

    public async Task<Unit> Handle(DeleteScimGroupCommand request, CancellationToken cancellationToken)
    {
        var organization = await _dbContext.Organizations
            .FirstOrDefaultAsync(o => o.Slug == request.OrganizationSlug && !o.IsDeleted, cancellationToken);
        if (organization is null)
        {
            throw new NotFoundException("Organization not found.", "ORGANIZATION_NOT_FOUND");
        }

        // Scoping to the organization id means a group public id from another organization also
        // yields not-found.
        var group = await _dbContext.ScimGroups.FirstOrDefaultAsync(
            g => g.OrganizationId == organization.Id && g.PublicId == request.GroupPublicId && !g.IsDeleted,
            cancellationToken);

        if (group is null)
        {
            throw new NotFoundException("SCIM group not found.", "SCIM_GROUP_NOT_FOUND");
        }

        group.Delete(null);
        await _dbContext.SaveChangesAsync(cancellationToken);

        // Logged only after the save succeeds; the display name is read from the entity already
        // loaded in memory.
        await _auditService.LogAsync(
            "scim.group_deleted",
            "success",
            actor: "scim",
            organizationId: organization.Id,
            targetEntityType: "ScimGroup",
            targetEntityId: group.PublicId.ToString(),
            details: group.DisplayName,
            cancellationToken: cancellationToken);

        return Unit.Value;
    }
}
