/*
 * Creates SCIM bearer tokens as a fixed prefix plus 32 random characters, along with their SHA-256
 * hash and a short lookup prefix.
 */
using System.Security.Cryptography;
using Qualetro.Modules.Identity.Contracts;
using Qualetro.Shared.Security;

namespace Qualetro.Modules.Identity.Infrastructure.Services.Scim;

public record ScimTokenMaterial(string PlaintextToken, string TokenHash, string TokenPrefix);

public class ScimTokenGenerator : IScimTokenGenerator
{
    private const string Prefix = "rb_scim_";

    public ScimTokenMaterial Generate()
    {
        // The Base64 symbols +, / and = are stripped before the result is cut to 32 characters.
        var random = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32))
            .Replace("+", "").Replace("/", "").Replace("=", "")
            .Substring(0, 32);
        var plaintext = Prefix + random;
        var hash = Hash(plaintext);
        // The first 12 characters are the 8-character prefix followed by the first 4 random
        // characters.
        var hashPrefix = plaintext[..12];
        return new ScimTokenMaterial(plaintext, hash, hashPrefix);
    }

    public string Hash(string plaintextToken)
    {
        // Tokens are 32 characters of CSPRNG output, so a plain SHA-256
        // hash is used rather than a slow KDF.
        return Hashing.Sha256HexLower(plaintextToken);
    }
}
