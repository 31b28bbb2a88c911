/*
 * Carries a request for a filtered, paged list of SCIM users in one organization, named by slug,
 * and is answered with ListScimUsersResult.
 */
using MediatR;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;
using SystemAuthz = Qualetro.Shared.Authorization;
namespace Qualetro.Modules.Identity.Application.Queries.Scim.ListScimUsers;

/// <summary>
/// Marked as a system request because SCIM callers authenticate by bearer token and have no user
/// principal.
/// </summary>
[SystemRequest("SCIM endpoint: bearer token authenticated org-scoped by ScimBearerAuthenticationMiddleware; SCIM clients have no user principal.")]
public record ListScimUsersQuery(
    string OrganizationSlug,
    string Filter,
    int StartIndex,
    int Count) : IQuery<ListScimUsersResult>;
