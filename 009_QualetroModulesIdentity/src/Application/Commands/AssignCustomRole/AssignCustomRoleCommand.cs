/*
 * Command record for giving a member a custom role; the organization is identified by numeric id,
 * not a Guid.
 */
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Identity.Application.Commands.AssignCustomRole;

[RequirePermission("org:manage-members")]
public record AssignCustomRoleCommand(
    Guid MemberPublicId,
    Guid CustomRolePublicId,
    long OrganizationId,
    long UserId
) : ICommand;
