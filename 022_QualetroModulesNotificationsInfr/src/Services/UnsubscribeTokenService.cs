using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Options;
using Qualetro.Modules.Notifications.Infrastructure.Configuration;
using Qualetro.Shared.Security;

namespace Qualetro.Modules.Notifications.Infrastructure.Services;

/// <summary>
/// HMAC-SHA256 signed, base64url-encoded bearer token for one-click email unsubscribe.
///
/// The token format is <c>userId|organizationId|category|unixTimeSeconds|hmacHex</c>
/// base64url-encoded, where hmacHex is the lowercase hex of HMACSHA256(key,
/// UTF-8("{userId}|{organizationId}|{category}|{unixTimeSeconds}")). Tokens
/// outlive a single process (emails already sent carry the link), so the format and the
/// issue timestamp must round-trip byte-for-byte across releases. The HMAC goes
/// through the shared <see cref="Hashing.HmacSha256HexLower"/> helper. If the HMAC
/// algorithm, hex casing, or encoding ever changes: version the payload and keep the
/// old verification path — never change this format in place.
/// </summary>
public class UnsubscribeTokenService : IUnsubscribeTokenService
{
    private readonly EmailSettings _settings;

    public UnsubscribeTokenService(IOptions<EmailSettings> settings)
    {
        _settings = settings.Value;
    }

    public string? GenerateUnsubscribeUrl(long userId, long organizationId, string category)
    {
        var signingKey = _settings.Unsubscribe.SigningKey;
        // With no signing key, no link is produced and callers get null instead of an unsigned
        // token.
        if (string.IsNullOrEmpty(signingKey))
        {
            return null;
        }

        var token = GenerateToken(userId, organizationId, category, signingKey);
        // The base URL falls back from the unsubscribe setting to the template setting, then to a
        // fixed host.
        var baseUrl = _settings.Unsubscribe.BaseUrl ?? _settings.Templates.BaseUrl ?? "https://app.example";

        return $"{baseUrl}/api/notifications/unsubscribe?token={token}";
    }

    public UnsubscribePayload? ValidateToken(string token)
    {
        var signingKey = _settings.Unsubscribe.SigningKey;
        // Without a key nothing can verify, so every token is treated as invalid.
        if (string.IsNullOrEmpty(signingKey))
        {
            return null;
        }

        return ValidateTokenInternal(token, signingKey, _settings.Unsubscribe.TokenExpiryDays);
    }

    // These are the only path GenerateUnsubscribeUrl/ValidateToken take. Internal (not
    // private) so they can be exercised without an injected clock. Never change the
    // payload format in place -- version it.

    /// <summary>
    /// Encode a token as <c>{userId}|{organizationId}|{category}|{unixTimeSeconds}|{hmac}</c>,
    /// Base64url. The HMAC-SHA256 input is the first four fields' UTF-8 form.
    /// </summary>
    internal static string GenerateToken(long userId, long organizationId, string category, string signingKey)
    {
        // The issue time is taken here and signed, so expiry counts from generation, not from when
        // the email is sent.
        var unixNow = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var payload = $"{userId}|{organizationId}|{category}|{unixNow}";
        var hmacHex = ComputeHmac(payload, signingKey);
        var tokenPlain = $"{payload}|{hmacHex}";
        return Base64UrlEncode(Encoding.UTF8.GetBytes(tokenPlain));
    }

    /// <summary>
    /// Decode + verify. Returns null on every malformed/forged/expired input: the
    /// HMAC compare is fixed-time and tokens older than
    /// <paramref name="tokenExpiryDays"/> days are rejected.
    /// </summary>
    internal static UnsubscribePayload? ValidateTokenInternal(string token, string signingKey, int tokenExpiryDays)
    {
        try
        {
            var bytes = Base64UrlDecode(token);
            var plain = Encoding.UTF8.GetString(bytes);
            var parts = plain.Split('|');
            // Exactly five fields are required; a category containing '|' would split into six and
            // that token would never validate.
            if (parts.Length != 5)
            {
                return null;
            }

            if (!long.TryParse(parts[0], out var userId) ||
                !long.TryParse(parts[1], out var organizationId) ||
                !long.TryParse(parts[3], out var unixIssued))
            {
                return null;
            }

            var category = parts[2];
            var providedHmac = parts[4];
            // The signed string is rebuilt from the parsed numbers, not the raw parts, so a field
            // like "007" rebuilds as "7" and fails the HMAC compare.
            var payload = $"{userId}|{organizationId}|{category}|{unixIssued}";
            var expectedHmac = ComputeHmac(payload, signingKey);

            // Constant-time hex-string compare.
            var providedBytes = Encoding.UTF8.GetBytes(providedHmac);
            var expectedBytes = Encoding.UTF8.GetBytes(expectedHmac);
            // FixedTimeEquals returns false for inputs of different length, so a truncated or
            // padded HMAC is rejected without a separate length check.
            if (!CryptographicOperations.FixedTimeEquals(providedBytes, expectedBytes))
            {
                return null;
            }

            // Only checked after the HMAC matches, so the timestamp is known to be the one that
            // was signed. Example: with 30 expiry days, a token issued 31 days ago is rejected,
            // one from 29 days ago passes.
            var issued = DateTimeOffset.FromUnixTimeSeconds(unixIssued);
            if (DateTimeOffset.UtcNow - issued > TimeSpan.FromDays(tokenExpiryDays))
            {
                return null;
            }

            return new UnsubscribePayload(userId, organizationId, category);
        }
        catch
        {
            return null;
        }
    }

    private static string ComputeHmac(string data, string key) =>
        Hashing.HmacSha256HexLower(data, key);

    // RFC 4648 §5 base64url via the shared Qualetro.Shared.Security.Base64Url.

    private static string Base64UrlEncode(byte[] input) => Base64Url.Encode(input);

    private static byte[] Base64UrlDecode(string input) => Base64Url.Decode(input);
}
