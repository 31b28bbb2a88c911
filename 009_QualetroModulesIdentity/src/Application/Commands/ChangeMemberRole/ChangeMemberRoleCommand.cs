/*
 * Command record that names an organization member and the new member role to give them.
 */
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Identity.Application.Commands.ChangeMemberRole;

[RequirePermission("org:manage-members")]
public record ChangeMemberRoleCommand(
    Guid OrganizationPublicId,
    Guid MemberPublicId,
    MemberRole NewRole,
    long UserId
) : ICommand;
