/*
 * Places OAuth 2 client authentication in a Basic header (default, 0) or the body.
 */
namespace Qualetro.Modules.Testing.Domain.Enums;

public enum OAuth2ClientAuth { BasicHeader = 0, Body = 1 }
