/*
 * Request payload exchanging an authorization code for a named token, optionally tied to a suite.
 */
namespace Qualetro.Modules.Testing.Contracts.Dtos;

public record RequestOAuth2TokenRequest(
    string TokenName,
    string AuthorizationCode,
    Guid? SuitePublicId
);
