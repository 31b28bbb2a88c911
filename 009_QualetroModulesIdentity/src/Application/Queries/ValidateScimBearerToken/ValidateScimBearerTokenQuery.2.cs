using MediatR;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;
using SystemAuthz = Qualetro.Shared.Authorization;

namespace Qualetro.Modules.Identity.Application.Queries.ValidateScimBearerToken;

/// <summary>
/// Marked as a system request because no user is signed in yet; this query is what establishes the
/// caller from the raw bearer token.
/// </summary>
[SystemRequest("Dispatched by ScimBearerAuthenticationMiddleware; this query IS the bearer token authenticator.")]
public record ValidateScimBearerTokenQuery(string RawToken) : IQuery<ValidateScimBearerTokenResult>;

/// <summary>
/// The ID fields are nullable so a failed check can return no organization or token.
/// </summary>
public record ValidateScimBearerTokenResult(
    bool IsValid,
    long? OrganizationId,
    Guid? OrganizationPublicId,
    long? TokenId,
    Guid? TokenPublicId,
    string? ErrorMessage,
    string? ErrorCode);
