/*
 * Command record for granting a team a role on a project within an organization.
 */
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Identity.Application.Commands.AssignProjectToTeam;

/// <summary>
/// Two requirements are declared: the org team-management permission and Admin-level project
/// access.
/// </summary>
[RequirePermission("org:manage-teams")]
[RequireProjectAccess(TeamProjectRole.Admin)]
public record AssignProjectToTeamCommand(
    Guid OrganizationPublicId,
    Guid TeamPublicId,
    Guid ProjectPublicId,
    TeamProjectRole Role,
    long UserId
) : ICommand, IProjectScoped;
