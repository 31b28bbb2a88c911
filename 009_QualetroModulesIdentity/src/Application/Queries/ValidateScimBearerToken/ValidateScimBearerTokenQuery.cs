using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Identity.Application.Queries.ValidateScimBearerToken;

/// <summary>
/// Auth-boundary query. Dispatched by ScimBearerAuthenticationMiddleware
/// before any SCIM endpoint runs, so it is a system request rather than one
/// authorized by an attribute on each handler.
/// </summary>
[SystemRequest("Dispatched by ScimBearerAuthenticationMiddleware; this query IS the SCIM authenticator.")]
public record ValidateScimBearerTokenQuery(
    string PlaintextToken,
    string OrganizationSlug,
    string IpAddress) : IQuery<ValidateScimBearerTokenResult>;
