/*
 * Returns one SSO connection of an organization as a DTO, read without change tracking. The
 * organization is resolved first, and the connection is matched by both its public id and that
 * organization, so a connection from another organization is reported as not found. The default
 * role's internal id is translated back to its public id for the DTO.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Identity.Application.Queries.GetSsoConnectionById;
using Qualetro.Modules.Identity.Contracts.Dtos;
using Qualetro.Modules.Identity.Domain.Entities;
using Qualetro.Modules.Identity.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Identity.Infrastructure.Handlers.Sso;

public class GetSsoConnectionByIdQueryHandler
    : IQueryHandler<GetSsoConnectionByIdQuery, SsoConnectionDto>
{
    private readonly IdentityDbContext _dbContext;

    public GetSsoConnectionByIdQueryHandler(IdentityDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public async Task<SsoConnectionDto> Handle(
        GetSsoConnectionByIdQuery request,
        CancellationToken cancellationToken)
    {
        var organization = await _dbContext.Organizations.AsNoTracking()
            .FirstOrDefaultAsync(o => o.PublicId == request.OrganizationPublicId, cancellationToken)
            ?? throw new NotFoundException(
                $"Organization with Id {request.OrganizationPublicId} not found.",
                "ORGANIZATION_NOT_FOUND");

        var connection = await _dbContext.SsoConnections.AsNoTracking()
            .FirstOrDefaultAsync(
                c => c.PublicId == request.ConnectionPublicId && c.OrganizationId == organization.Id,
                cancellationToken)
            ?? throw new NotFoundException(
                $"SSO connection with Id {request.ConnectionPublicId} not found.",
                "SSO_CONNECTION_NOT_FOUND");

        Guid? roleGuid = null;
        if (connection.DefaultRoleId.HasValue)
        {
            // The role is looked up by internal id alone; if no row is found, roleGuid stays null
            // and the DTO is built without a default role.
            var role = await _dbContext.CustomRoles.AsNoTracking()
                .FirstOrDefaultAsync(
                    r => r.Id == connection.DefaultRoleId.Value,
                    cancellationToken);
            roleGuid = role?.PublicId;
        }

        return SsoConnectionMapper.ToDto(connection, roleGuid);
    }
}
