using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Identity.Application.Commands.RemoveMember;

/// <summary>Command to remove an OrganizationMember row.</summary>
/// <remarks>
/// <para><see cref="RequirePermissionAttribute"/> → "org:manage-members".</para>
/// </remarks>
[RequirePermission("org:manage-members")]
public record RemoveMemberCommand(
    Guid OrganizationPublicId,
    Guid MemberPublicId,
    long UserId
) : ICommand;
