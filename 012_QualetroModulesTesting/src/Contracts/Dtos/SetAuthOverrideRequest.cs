/*
 * Request payload setting an auth override as a mode string plus its configuration.
 */
namespace Qualetro.Modules.Testing.Contracts.Dtos;

public record SetAuthOverrideRequest(
    string AuthMode,
    SetAuthConfigRequest Config
);
