/*
 * Describes a SCIM replace request for one user, carrying a ScimUserWriteRequest addressed by
 * organization slug and member public id.
 */
using Qualetro.Modules.Identity.Application.Commands.Scim.ScimProvisionUser;
using Qualetro.Modules.Identity.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Identity.Application.Commands.Scim.ScimReplaceUser;

/// <summary>
/// Takes the same write payload as provisioning and returns the same result type.
/// </summary>
[SystemRequest(
    "SCIM endpoint: bearer token authenticated org-scoped by ScimBearerAuthenticationMiddleware; SCIM clients have no user principal.")]
public record ScimReplaceUserCommand(
    string OrganizationSlug,
    Guid MemberPublicId,
    ScimUserWriteRequest Request)
    : ICommand<ScimProvisionUserResult>;
