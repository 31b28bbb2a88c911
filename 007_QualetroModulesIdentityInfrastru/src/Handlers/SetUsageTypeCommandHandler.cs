/*
 * Handles the command that changes an organization's usage type and returns the updated
 * organization as a DTO. The lookup is by public id alone, with no deleted filter, and a miss
 * raises ORGANIZATION_NOT_FOUND.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Identity.Application.Commands.SetUsageType;
using Qualetro.Modules.Identity.Contracts.Dtos;
using Qualetro.Modules.Identity.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Identity.Infrastructure.Handlers;

public class SetUsageTypeCommandHandler : ICommandHandler<SetUsageTypeCommand, OrganizationDto>
{
    private readonly IdentityDbContext _dbContext;

    public SetUsageTypeCommandHandler(IdentityDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public async Task<OrganizationDto> Handle(SetUsageTypeCommand request, CancellationToken cancellationToken)
    {
        var organization = await _dbContext.Organizations
            .FirstOrDefaultAsync(o => o.PublicId == request.OrganizationPublicId, cancellationToken)
            ?? throw new NotFoundException($"Organization with Id {request.OrganizationPublicId} not found.", "ORGANIZATION_NOT_FOUND");

        // The usage type and the modifier are applied to the tracked entity and persisted together
        // by the following save.
        organization.SetUsageType(request.UsageType);
        organization.SetModified(request.UserId);

        await _dbContext.SaveChangesAsync(cancellationToken);

        // The DTO is built from the same entity after saving, so it reflects the new usage type
        // without a second query.
        return new OrganizationDto(
            organization.PublicId, organization.Name, organization.Slug,
            organization.Description, organization.LogoUrl, organization.UsageType, organization.CreatedAt);
    }
}
