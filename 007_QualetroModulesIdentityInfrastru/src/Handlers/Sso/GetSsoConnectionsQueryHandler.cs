/*
 * Returns an organization's SSO connections as DTOs, newest first, with each connection's internal
 * default role id replaced by that role's public id. The organization is looked up by its public
 * id and a missing one raises NotFoundException. Connections are read without tracking, and every
 * referenced role is then fetched in a single query. SsoConnectionMapper.ToDto combines each
 * connection with its resolved role id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Identity.Application.Queries.GetSsoConnections;
using Qualetro.Modules.Identity.Contracts.Dtos;
using Qualetro.Modules.Identity.Domain.Entities;
using Qualetro.Modules.Identity.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Identity.Infrastructure.Handlers.Sso;

public class GetSsoConnectionsQueryHandler : IQueryHandler<GetSsoConnectionsQuery, IReadOnlyList<SsoConnectionDto>>
{
    private readonly IdentityDbContext _dbContext;

    public GetSsoConnectionsQueryHandler(IdentityDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public async Task<IReadOnlyList<SsoConnectionDto>> Handle(GetSsoConnectionsQuery request, CancellationToken cancellationToken)
    {
        var organization = await _dbContext.Organizations.AsNoTracking()
            .FirstOrDefaultAsync(o => o.PublicId == request.OrganizationPublicId, cancellationToken)
            ?? throw new NotFoundException($"Organization with Id {request.OrganizationPublicId} not found.", "ORGANIZATION_NOT_FOUND");

        // An organization with no connections gets an empty list, not an error, and the role query
        // below is skipped.
        var connections = await _dbContext.SsoConnections.AsNoTracking()
            .Where(c => c.OrganizationId == organization.Id)
            .OrderByDescending(c => c.CreatedAt)
            .ToListAsync(cancellationToken);

        // Resolve default role PublicIds in one query.
        var defaultRoleIds = connections.Where(c => c.DefaultRoleId.HasValue).Select(c => c.DefaultRoleId!.Value).Distinct().ToList();
        // The database round trip runs only when at least one connection has a default role. For
        // example, role ids 5, 5 and 9 reduce through Distinct to [5, 9], which are then looked up
        // in one query.
        var rolePublicIds = defaultRoleIds.Count == 0
            ? new Dictionary<long, Guid>()
            : await _dbContext.CustomRoles.AsNoTracking()
                .Where(r => defaultRoleIds.Contains(r.Id))
                .ToDictionaryAsync(r => r.Id, r => r.PublicId, cancellationToken);

        // If a connection's role id has no entry in the dictionary, its DTO gets a null role
        // public id instead of an exception.
        return connections.Select(c => SsoConnectionMapper.ToDto(
            c,
            c.DefaultRoleId.HasValue && rolePublicIds.TryGetValue(c.DefaultRoleId.Value, out var roleId) ? roleId : (Guid?)null)).ToList();
    }
}

internal static class SsoConnectionMapper
{
    /// <summary>
    /// Metadata XML and signing certificate are reduced to presence flags, so a whitespace-only
    /// value reads as absent. Argument order must match the positional SsoConnectionDto
    /// constructor.
    /// </summary>
    public static SsoConnectionDto ToDto(SsoConnection connection, Guid? defaultRolePublicId) => new(
        connection.PublicId,
        connection.Name,
        connection.Protocol,
        connection.Status,
        connection.Auth0ConnectionName,
        connection.EntityId,
        connection.AcsUrl,
        connection.MetadataUrl,
        !string.IsNullOrWhiteSpace(connection.MetadataXml),
        !string.IsNullOrWhiteSpace(connection.SigningCertificate),
        connection.AttributeMappingJson,
        connection.JustInTimeProvisioningEnabled,
        defaultRolePublicId,
        connection.LastUsedAt,
        connection.LastErrorMessage,
        connection.CreatedAt);
}
