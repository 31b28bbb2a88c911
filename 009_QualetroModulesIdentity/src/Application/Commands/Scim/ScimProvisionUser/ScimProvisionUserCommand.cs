/*
 * Defines the SCIM user provisioning command and the result type that the patch and replace user
 * commands also return.
 */
using Qualetro.Modules.Identity.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Identity.Application.Commands.Scim.ScimProvisionUser;

/// <summary>
/// TokenId may be null, and AlreadyExistsReturnsOk travels with the request for the handler to
/// read.
/// </summary>
[SystemRequest(
    "SCIM endpoint: bearer token authenticated org-scoped by ScimBearerAuthenticationMiddleware; SCIM clients have no user principal.")]
public record ScimProvisionUserCommand(
    string OrganizationSlug,
    ScimUserWriteRequest Request,
    long? TokenId,
    bool AlreadyExistsReturnsOk) : ICommand<ScimProvisionUserResult>;

/// <summary>
/// Pairs the user resource with a WasCreated flag.
/// </summary>
public record ScimProvisionUserResult(ScimUserResource Resource, bool WasCreated);
