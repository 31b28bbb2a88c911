using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Identity.Application.Commands.RemoveTeamMember;

/// <summary>Command to remove a user from a team.</summary>
/// <remarks>
/// <para><see cref="RequirePermissionAttribute"/> → "org:manage-teams".</para>
/// </remarks>
/// <param name="OrganizationPublicId">The Organization's public ID.</param>
/// <param name="TeamPublicId">The Team's public ID.</param>
/// <param name="UserPublicId">The user to remove.</param>
/// <param name="UserId">The acting user's internal user ID.</param>
[RequirePermission("org:manage-teams")]
public record RemoveTeamMemberCommand(
    Guid OrganizationPublicId,
    Guid TeamPublicId,
    Guid UserPublicId,
    long UserId
) : ICommand;
