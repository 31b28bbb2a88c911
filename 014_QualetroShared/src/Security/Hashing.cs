using System.Security.Cryptography;
using System.Text;

namespace Qualetro.Shared.Security;

/// <summary>
/// Both hashes hex-encode in lowercase, so they can be compared as exact strings.
/// </summary>
public static class Hashing
{
    /// <summary>
    /// Computes a SHA256 hash of the input string and returns it as lowercase hex.
    /// </summary>
    public static string Sha256HexLower(string input) =>
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(input)));

    /// <summary>
    /// Computes a RFC 2104 HMAC-SHA256 of <paramref name="data"/> under
    /// <paramref name="key"/> and returns it as lowercase hex.
    /// </summary>
    public static string HmacSha256HexLower(string data, string key) =>
        Convert.ToHexStringLower(HMACSHA256.HashData(
            Encoding.UTF8.GetBytes(key), Encoding.UTF8.GetBytes(data)));
}
