/*
 * Immutable request record listing the projects of one team within an organization, as a read-only
 * list of TeamProjectDto.
 */
using System;
using System.Collections.Generic;

using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;
using Qualetro.Modules.Identity.Contracts.Dtos;

namespace Qualetro.Modules.Identity.Application.Queries.GetTeamProjects
{
    /// <summary>
    /// Tagged only with org membership, while reading the same team's members needs the
    /// manage-teams permission.
    /// </summary>
    [RequireOrgMembership]
    public record GetTeamProjectsQuery(
        Guid OrganizationPublicId,
        Guid TeamPublicId,
        long UserId
    ) : IQuery<IReadOnlyList<TeamProjectDto>>;
}
