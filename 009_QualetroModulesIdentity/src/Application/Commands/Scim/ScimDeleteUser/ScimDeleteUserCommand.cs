/*
 * Describes removal of a SCIM user as a command addressed by organization slug and member public
 * id.
 */
using MediatR;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Identity.Application.Commands.Scim.ScimDeleteUser;

/// <summary>
/// Yields Unit, so no data comes back.
/// </summary>
[SystemRequest(
    "SCIM endpoint: bearer token authenticated org-scoped by ScimBearerAuthenticationMiddleware; SCIM clients have no user principal.")]
public record ScimDeleteUserCommand(
    string OrganizationSlug,
    Guid MemberPublicId) : ICommand<Unit>;
