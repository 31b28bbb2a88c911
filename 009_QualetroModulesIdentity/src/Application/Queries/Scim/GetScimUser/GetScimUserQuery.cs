/*
 * Immutable SCIM request record fetching one member by public Guid within an organization named by
 * slug, yielding a ScimUserResource.
 */
using System;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;
using Qualetro.Modules.Identity.Contracts.Dtos;

namespace Qualetro.Modules.Identity.Application.Queries.Scim.GetScimUser
{
    /// <summary>
    /// Unlike the membership-gated queries, the organization is a slug string, not a Guid.
    /// </summary>
    [SystemRequest("SCIM endpoint: bearer token authenticated org-scoped by ScimBearerAuthenticationMiddleware; SCIM clients have no user principal.")]
    public record GetScimUserQuery(string OrganizationSlug, Guid MemberPublicId) : IQuery<ScimUserResource>;
}
