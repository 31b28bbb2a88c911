/*
 * Describes a SCIM patch request against one group, located by organization slug and group public
 * id.
 */
using Qualetro.Modules.Identity.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Identity.Application.Commands.Scim.PatchScimGroup;

/// <summary>
/// Resolves to a ScimGroupResource rather than Unit, unlike the delete command.
/// </summary>
[SystemRequest(
    "SCIM endpoint: bearer token authenticated org-scoped by ScimBearerAuthenticationMiddleware; SCIM clients have no user principal.")]
public record PatchScimGroupCommand(
    string OrganizationSlug,
    Guid GroupPublicId,
    ScimPatchRequest Request) : ICommand<ScimGroupResource>;
