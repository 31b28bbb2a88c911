/*
 * OAuth 1 signature methods; the default value 0 is HmacSha1.
 */
namespace Qualetro.Modules.Testing.Domain.Enums;

public enum OAuth1SignatureMethod { HmacSha1 = 0, HmacSha256 = 1, RsaSha1 = 2, Plaintext = 3 }
