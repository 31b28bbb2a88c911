using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Identity.Application.Commands.RemoveProjectFromTeam;

/// <summary>Command to remove a Project from a Team's access set.</summary>
/// <remarks>
/// <para><see cref="RequirePermissionAttribute"/> → "org:manage-teams".</para>
/// <para><see cref="RequireProjectAccessAttribute"/> → <see cref="TeamProjectRole.Admin"/> — scopes the
/// check to the specified project.</para>
/// </remarks>
/// <param name="OrganizationPublicId">The Organization's public ID.</param>
/// <param name="TeamPublicId">The Team's public ID.</param>
/// <param name="ProjectPublicId">The Project's public ID.</param>
/// <param name="UserId">The caller's internal user ID.</param>
[RequirePermission("org:manage-teams")]
[RequireProjectAccess(TeamProjectRole.Admin)]
public record RemoveProjectFromTeamCommand(
    Guid OrganizationPublicId,
    Guid TeamPublicId,
    Guid ProjectPublicId,
    long UserId
) : ICommand, IProjectScoped;
