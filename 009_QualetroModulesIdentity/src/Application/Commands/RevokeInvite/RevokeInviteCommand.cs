using MediatR;

using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;
using RequirePerm = Qualetro.Shared.Authorization.RequirePermissionAttribute;

namespace Qualetro.Modules.Identity.Application.Commands.RevokeInvite;

/// <summary>
/// Revokes a previously issued invitation. The handler rejects cross-organization
/// revocations (organizations cannot revoke invitations issued by a different org).
/// </summary>
[RequirePerm("org:manage-members")]
public record RevokeInviteCommand(
    Guid OrganizationPublicId,
    Guid InvitePublicId,
    long UserId) : ICommand;
