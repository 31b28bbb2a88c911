/*
 * Immutable SCIM request record fetching one group by public Guid within an organization named by
 * slug, yielding a ScimGroupResource.
 */
using System;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;
using Qualetro.Modules.Identity.Contracts.Dtos;

namespace Qualetro.Modules.Identity.Application.Queries.Scim.GetScimGroup
{
    /// <summary>
    /// There is no UserId field because the record is marked as a system request, not a user
    /// request.
    /// </summary>
    [SystemRequest("SCIM endpoint: bearer token authenticated org-scoped by ScimBearerAuthenticationMiddleware; SCIM clients have no user principal.")]
    public record GetScimGroupQuery(string OrganizationSlug, Guid GroupPublicId) : IQuery<ScimGroupResource>;
}
