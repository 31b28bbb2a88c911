/*
 * Immutable request record listing the members of one team within an organization, as a read-only
 * list of TeamMemberDto.
 */
using System;
using System.Collections.Generic;

using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;
using Qualetro.Modules.Identity.Contracts.Dtos;

namespace Qualetro.Modules.Identity.Application.Queries.GetTeamMembers
{
    /// <summary>
    /// Requires the org:manage-teams permission rather than plain membership.
    /// </summary>
    [RequirePermission(new[] { "org:manage-teams" })]
    public record GetTeamMembersQuery(
        Guid OrganizationPublicId,
        Guid TeamPublicId,
        long UserId
    ) : IQuery<IReadOnlyList<TeamMemberDto>>;
}
