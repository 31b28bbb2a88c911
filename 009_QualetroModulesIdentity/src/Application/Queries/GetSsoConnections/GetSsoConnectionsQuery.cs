/*
 * Immutable request record for the SSO connections of one organization, yielding a read-only list
 * of SsoConnectionDto.
 */
using System;
using System.Collections.Generic;

using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;
using Qualetro.Modules.Identity.Contracts.Dtos;

namespace Qualetro.Modules.Identity.Application.Queries.GetSsoConnections
{
    /// <summary>
    /// The record has no filter or paging fields, only the organization and the caller's UserId.
    /// </summary>
    [RequireOrgMembership]
    public record GetSsoConnectionsQuery(
        Guid OrganizationPublicId,
        long UserId
    ) : IQuery<IReadOnlyList<SsoConnectionDto>>;
}
