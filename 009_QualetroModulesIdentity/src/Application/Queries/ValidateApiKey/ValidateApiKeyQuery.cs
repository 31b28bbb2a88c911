/*
 * Asks for a raw API key string to be validated and is answered with an ApiKeyValidationResult.
 */
using MediatR;
using Qualetro.Modules.Identity.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;
using SystemAuthz = Qualetro.Shared.Authorization;

namespace Qualetro.Modules.Identity.Application.Queries.ValidateApiKey;

/// <summary>
/// Flagged as a system request because this query is itself the API-key authenticator.
/// </summary>
[SystemRequest("Dispatched by ApiKeyAuthenticationMiddleware; this query IS the API-key authenticator.")]
public record ValidateApiKeyQuery(string ApiKey) : IQuery<ApiKeyValidationResult>;
