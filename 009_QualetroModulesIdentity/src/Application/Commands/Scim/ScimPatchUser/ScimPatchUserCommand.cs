/*
 * Describes a SCIM patch request against one user, addressed by organization slug and member
 * public id.
 */
using Qualetro.Modules.Identity.Application.Commands.Scim.ScimProvisionUser;
using Qualetro.Modules.Identity.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Identity.Application.Commands.Scim.ScimPatchUser;

/// <summary>
/// Reuses ScimProvisionUserResult from the provisioning command, so patch results have the same
/// resource-plus-WasCreated shape.
/// </summary>
[SystemRequest(
    "SCIM endpoint: bearer token authenticated org-scoped by ScimBearerAuthenticationMiddleware; SCIM clients have no user principal.")]
public record ScimPatchUserCommand(
    string OrganizationSlug,
    Guid MemberPublicId,
    ScimPatchRequest Request)
    : ICommand<ScimProvisionUserResult>;
