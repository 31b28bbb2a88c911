/*
 * Command record that names the organization, team and user for adding that user to a team.
 */
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Identity.Application.Commands.AddTeamMember;

[RequirePermission("org:manage-teams")]
public record AddTeamMemberCommand(
    Guid OrganizationPublicId,
    Guid TeamPublicId,
    Guid UserPublicId,
    long UserId
) : ICommand;
