using MediatR;

using Qualetro.Modules.Identity.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;
using RequirePerm = Qualetro.Shared.Authorization.RequirePermissionAttribute;

namespace Qualetro.Modules.Identity.Application.Commands.RotateScimBearerToken;

/// <summary>
/// Rotates an existing SCIM bearer token by deactivating the prior
/// active row and issuing a replacement. The cleartext token returned by the
/// handler is the only time this value is exposed; it is not retrievable
/// afterwards. Permission <c>org:manage-security</c> gates the call.
/// </summary>
[RequirePerm("org:manage-security")]
public record RotateScimBearerTokenCommand(
    Guid OrganizationPublicId,
    Guid TokenPublicId,
    long UserId)
    : ICommand<ScimBearerTokenCreatedDto>;
