/*
 * Immutable request record listing an organization's verified domains as a read-only list of
 * VerifiedDomainDto.
 */
using System;
using System.Collections.Generic;

using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;
using Qualetro.Modules.Identity.Contracts.Dtos;

namespace Qualetro.Modules.Identity.Application.Queries.GetVerifiedDomains
{
    /// <summary>
    /// Takes the caller's UserId alongside the organization's public Guid.
    /// </summary>
    [RequireOrgMembership]
    public record GetVerifiedDomainsQuery(
        Guid OrganizationPublicId,
        long UserId
    ) : IQuery<IReadOnlyList<VerifiedDomainDto>>;
}
