/*
 * Holds the outcome of checking a SCIM bearer token: its organization and token IDs, each numeric
 * and public, or a reason and error code.
 */
using MediatR;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;
using SystemAuthz = Qualetro.Shared.Authorization;

namespace Qualetro.Modules.Identity.Application.Queries.ValidateScimBearerToken;

/// <summary>
/// Every identifier is nullable, so a result can carry no organization or token.
/// </summary>
public record ValidateScimBearerTokenResult(
    bool IsValid,
    long? OrganizationId,
    Guid? OrganizationPublicId,
    long? TokenId,
    Guid? TokenPublicId,
    string? ReasonDescription,
    string? ErrorCode);
