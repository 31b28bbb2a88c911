/*
 * JWT algorithms: HMAC variants take values 0–2 and RSA variants 3–5.
 */
namespace Qualetro.Modules.Testing.Domain.Enums;

public enum JwtAlgorithm { HS256 = 0, HS384 = 1, HS512 = 2, RS256 = 3, RS384 = 4, RS512 = 5 }
