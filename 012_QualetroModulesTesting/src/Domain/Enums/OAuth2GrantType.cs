/*
 * Four OAuth 2 grant types; ClientCredentials is 0 and the default.
 */
namespace Qualetro.Modules.Testing.Domain.Enums;

public enum OAuth2GrantType { ClientCredentials = 0, AuthorizationCode = 1, AuthorizationCodePkce = 2, Password = 3 }
