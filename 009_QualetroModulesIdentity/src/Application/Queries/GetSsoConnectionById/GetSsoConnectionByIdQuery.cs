/*
 * Immutable request record for one SSO connection of an organization, yielding an
 * SsoConnectionDto.
 */
using System;

using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;
using Qualetro.Modules.Identity.Contracts.Dtos;

namespace Qualetro.Modules.Identity.Application.Queries.GetSsoConnectionById
{
    /// <summary>
    /// Identifies both organization and connection by public Guid, with the caller passed as a
    /// numeric UserId.
    /// </summary>
    [RequireOrgMembership]
    public record GetSsoConnectionByIdQuery(
        Guid OrganizationPublicId,
        Guid ConnectionPublicId,
        long UserId
    ) : IQuery<SsoConnectionDto>;
}
