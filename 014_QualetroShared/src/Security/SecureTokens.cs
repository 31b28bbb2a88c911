using System.Security.Cryptography;

namespace Qualetro.Shared.Security;

/// <summary>
/// At the default of 32 bytes, Base64url gives 43 characters and standard base64 gives 44
/// characters including one '='.
/// </summary>
public static class SecureTokens
{
    /// <summary>
    /// Generates a cryptographically secure random token of the specified byte length,
    /// encoded as Base64url so it is safe for URL embedding.
    /// </summary>
    public static string GenerateBase64Url(int byteLength = 32) =>
        Base64Url.Encode(RandomNumberGenerator.GetBytes(byteLength));

    /// <summary>
    /// Generates a cryptographically secure random token encoded as standard base64.
    /// </summary>
    public static string GenerateBase64(int byteLength = 32) =>
        Convert.ToBase64String(RandomNumberGenerator.GetBytes(byteLength));
}
