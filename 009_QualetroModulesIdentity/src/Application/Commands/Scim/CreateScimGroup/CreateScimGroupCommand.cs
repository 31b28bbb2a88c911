/*
 * Carries an organization slug and a group write request for SCIM group creation. The attribute
 * marks it a system request, since SCIM clients have no user principal.
 */
using MediatR;

using Qualetro.Modules.Identity.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;
using RequireSystemRequest    = Qualetro.Shared.Authorization.SystemRequestAttribute;

namespace Qualetro.Modules.Identity.Application.Commands.Scim.CreateScimGroup;

[RequireSystemRequest("SCIM endpoint: bearer token authenticated org-scoped by ScimBearerAuthenticationMiddleware; SCIM clients have no user principal.")]
public record CreateScimGroupCommand(string OrganizationSlug, ScimGroupWriteRequest Request) : ICommand<ScimGroupResource>;
