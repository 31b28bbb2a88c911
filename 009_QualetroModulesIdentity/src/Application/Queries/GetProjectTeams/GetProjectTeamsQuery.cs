/*
 * Asks for the teams linked to one organisation project, both found by public GUID.
 */
using Qualetro.Modules.Identity.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Identity.Application.Queries.GetProjectTeams;

/// <summary>
/// Both org membership and Viewer-level project access are required.
/// </summary>
[RequireOrgMembership]
[RequireProjectAccess(TeamProjectRole.Viewer)]
public record GetProjectTeamsQuery(
    Guid OrganizationPublicId,
    Guid ProjectPublicId,
    long UserId
) : IQuery<IReadOnlyList<ProjectTeamDto>>, IProjectScoped;
