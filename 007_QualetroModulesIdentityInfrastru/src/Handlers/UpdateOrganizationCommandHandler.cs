using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Identity.Application.Commands.UpdateOrganization;
using Qualetro.Modules.Identity.Contracts;
using Qualetro.Modules.Identity.Contracts.Dtos;
using Qualetro.Modules.Identity.Domain.Entities;
using Qualetro.Modules.Identity.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Identity.Infrastructure.Handlers;

/// <summary>
/// Renames an organization and replaces its description. The slug is kept, so URLs and the slug
/// lookup cache stay valid.
/// </summary>
public class UpdateOrganizationCommandHandler : ICommandHandler<UpdateOrganizationCommand, OrganizationDto>
{
    private readonly IdentityDbContext _dbContext;
    private readonly ISecurityAuditService _auditService;

    public UpdateOrganizationCommandHandler(
        IdentityDbContext dbContext,
        ISecurityAuditService auditService)
    {
        _dbContext = dbContext;
        _auditService = auditService;
    }

    public async Task<OrganizationDto> Handle(UpdateOrganizationCommand request, CancellationToken cancellationToken)
    {
        // Checked before the lookup, so a blank name fails validation even for an unknown
        // organization.
        if (string.IsNullOrWhiteSpace(request.Name))
            throw new ValidationException("Organization name is required.", "ORGANIZATION_NAME_REQUIRED");

        // A soft-deleted organization reports not found here.
        var organization = await _dbContext.Organizations
            .FirstOrDefaultAsync(o => o.PublicId == request.OrganizationPublicId && !o.IsDeleted, cancellationToken)
            ?? throw new NotFoundException($"Organization with Id {request.OrganizationPublicId} not found.", "ORGANIZATION_NOT_FOUND");

        // Captured before Update and compared after it, so a request that keeps the name logs
        // "updated" rather than "renamed".
        var oldName = organization.Name;

        organization.Update(request.Name, request.Description);
        organization.SetModified(request.UserId);

        await _dbContext.SaveChangesAsync(cancellationToken);

        // Written after the save, so only a stored change is audited.
        await _auditService.LogAsync(
            eventType: SecurityEventTypes.OrgUpdated,
            action: "success",
            actor: request.UserId.ToString(),
            organizationId: organization.Id,
            targetEntityType: "Organization",
            targetEntityId: organization.PublicId.ToString(),
            details: oldName == organization.Name
                ? $"Organization '{organization.Name}' updated"
                : $"Organization '{oldName}' renamed to '{organization.Name}'",
            cancellationToken: cancellationToken);

        return new OrganizationDto(
            organization.PublicId, organization.Name, organization.Slug,
            organization.Description!, organization.LogoUrl!, organization.UsageType, organization.CreatedAt);
    }
}
