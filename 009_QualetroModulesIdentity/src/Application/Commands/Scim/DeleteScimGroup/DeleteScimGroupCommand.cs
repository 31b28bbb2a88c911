/*
 * Describes a SCIM group deletion as a command keyed by organization slug and group public id.
 */
using MediatR;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Identity.Application.Commands.Scim.DeleteScimGroup;

/// <summary>
/// Returns MediatR Unit, so callers get no payload back.
/// </summary>
[SystemRequest(
    "SCIM endpoint: bearer token authenticated org-scoped by ScimBearerAuthenticationMiddleware; SCIM clients have no user principal.")]
public record DeleteScimGroupCommand(
    string OrganizationSlug,
    Guid GroupPublicId) : ICommand<Unit>;
