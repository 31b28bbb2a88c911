/*
 * Request payload for a trial auth call against a URL, optionally within an environment.
 */
namespace Qualetro.Modules.Testing.Contracts.Dtos;

public record TestAuthRequest(
    string TestUrl,
    string HttpMethod,
    SetAuthConfigRequest AuthConfig,
    Guid? EnvironmentPublicId
);
