using MediatR;

using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;
using RequirePerm = Qualetro.Shared.Authorization.RequirePermissionAttribute;

namespace Qualetro.Modules.Identity.Application.Commands.RevokeScimBearerToken;

/// <summary>
/// Revokes a previously-issued SCIM bearer token by flipping <c>IsActive</c>
/// to false and evicting the cache entry. Idempotent at the database level
/// (already-revoked tokens return successfully). Permission
/// <c>org:manage-security</c> gates the call.
/// </summary>
[RequirePerm("org:manage-security")]
public record RevokeScimBearerTokenCommand(
    Guid OrganizationPublicId,
    Guid TokenPublicId,
    long UserId)
    : ICommand<Unit>;
