/*
 * Command record for replacing a team's existing role on a project with NewRole.
 */
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Identity.Application.Commands.ChangeTeamProjectRole;

/// <summary>
/// Both the team-management permission and Admin project access are declared as requirements.
/// </summary>
[RequirePermission("org:manage-teams")]
[RequireProjectAccess(TeamProjectRole.Admin)]
public record ChangeTeamProjectRoleCommand(
    Guid OrganizationPublicId,
    Guid TeamPublicId,
    Guid ProjectPublicId,
    TeamProjectRole NewRole,
    long UserId
) : ICommand, IProjectScoped;
