/*
 * Signs an HTTP request with AWS Signature Version 4 and returns a copy of the config that carries
 * the headers to send. ComputeSignatureAsync builds a canonical request from the upper-cased
 * method, path, canonical query, signed headers and payload hash. It hashes that request into a
 * string-to-sign scoped by date, region and service. It then derives a signing key through a chain
 * of HMACs and signs the string. The static helpers hold no state, and the work runs synchronously
 * behind a completed task.
 */
using System.Security.Cryptography;
using System.Text;
using Qualetro.Modules.Testing.Domain.ValueObjects;

namespace Qualetro.Modules.Testing.Infrastructure.Services;

public class AwsSigV4SignatureService : IAwsSigV4SignatureService
{
    private const string Algorithm = "AWS4-HMAC-SHA256";
    private const string Aws4Request = "aws4_request";

    public Task<AwsSigV4AuthConfig> ComputeSignatureAsync(
        AwsSigV4AuthConfig config,
        string httpMethod,
        string requestUrl,
        string? requestBody,
        Dictionary<string, string>? existingHeaders)
    {
        // The clock is read once so that the date stamp, the x-amz-date value and the credential
        // scope all describe the same instant.
        var now = DateTimeOffset.UtcNow;
        var dateStamp = now.ToString("yyyyMMdd");
        var amzDate = now.ToString("yyyyMMdd'T'HHmmss'Z'");

        var uri = new Uri(requestUrl);
        var host = uri.Host + (uri.IsDefaultPort ? "" : $":{uri.Port}");
        var path = uri.AbsolutePath;
        if (string.IsNullOrEmpty(path)) path = "/";
        var query = BuildCanonicalQueryString(uri.Query);
        // A null body is hashed as the empty string, and the same hex digest goes into both the
        // canonical request and the x-amz-content-sha256 header.
        var payloadHash = HashSha256(requestBody ?? "");

        // Canonical headers
        var canonicalHeaders = new SortedDictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["host"] = host,
            ["x-amz-date"] = amzDate,
            ["x-amz-content-sha256"] = payloadHash
        };
        // The token is signed only when present, and it must match the same condition further
        // down, or the signed header list and the sent headers diverge.
        if (!string.IsNullOrEmpty(config.SessionToken))
            canonicalHeaders["x-amz-security-token"] = config.SessionToken;

        // The sorted, case-insensitive keys fix the order, and each entry ends in "\n", so joining
        // with "\n" leaves a blank line before the signed header list
        // "host;x-amz-content-sha256;x-amz-date".
        var canonicalHeadersStr = string.Join("", canonicalHeaders.Select(h =>
            h.Key.ToLowerInvariant() + ":" + h.Value.Trim() + "\n"));
        var signedHeaders = string.Join(";", canonicalHeaders.Keys.Select(k => k.ToLowerInvariant()));

        // Canonical request
        var canonicalRequest = string.Join("\n", [
            httpMethod.ToUpperInvariant(),
            path,
            query,
            canonicalHeadersStr,
            signedHeaders,
            payloadHash
        ]);

        // String to sign
        var credentialScope = $"{dateStamp}/{config.Region}/{config.Service}/{Aws4Request}";
        var stringToSign = string.Join("\n", [
            Algorithm,
            amzDate,
            credentialScope,
            HashSha256(canonicalRequest)
        ]);

        // Signing key and signature
        var signingKey = GetSignatureKey(config.SecretKey, dateStamp, config.Region, config.Service);
        // The signature is the lowercase hex HMAC of the string-to-sign under the derived key.
        var signature = HmacSha256Hex(signingKey, stringToSign);

        // Authorization header
        var authHeader = $"{Algorithm} Credential={config.AccessKey}/{credentialScope}, SignedHeaders={signedHeaders}, Signature={signature}";

        // Host is signed but not returned here, so the request must go out with exactly the host
        // value computed above.
        var resolvedHeaders = new Dictionary<string, string>
        {
            ["Authorization"] = authHeader,
            ["x-amz-date"] = amzDate,
            ["x-amz-content-sha256"] = payloadHash
        };
        if (!string.IsNullOrEmpty(config.SessionToken))
            resolvedHeaders["x-amz-security-token"] = config.SessionToken;

        // The with expression returns a new record, and the incoming config keeps its earlier
        // ResolvedHeaders.
        return Task.FromResult(config with { ResolvedHeaders = resolvedHeaders });
    }

    /// <summary>
    /// Each key and value is decoded and then re-encoded, and pairs are sorted ordinally by key,
    /// then by value: "?b=2&amp;a=1&amp;a=0" becomes "a=0&amp;a=1&amp;b=2", and "?flag" becomes
    /// "flag=".
    /// </summary>
    internal static string BuildCanonicalQueryString(string queryString)
    {
        if (string.IsNullOrEmpty(queryString) || queryString == "?") return "";

        var pairs = queryString.TrimStart('?')
            .Split('&', StringSplitOptions.RemoveEmptyEntries)
            .Select(p =>
            {
                // The split is limited to 2 parts, so an "=" inside a value stays part of the
                // value.
                var parts = p.Split('=', 2);
                var key = Uri.UnescapeDataString(parts[0]);
                var value = parts.Length > 1 ? Uri.UnescapeDataString(parts[1]) : "";
                return (Key: UriEncode(key), Value: UriEncode(value));
            })
            .OrderBy(p => p.Key, StringComparer.Ordinal)
            .ThenBy(p => p.Value, StringComparer.Ordinal);

        return string.Join("&", pairs.Select(p => p.Key + "=" + p.Value));
    }

    /// <summary>
    /// Percent-encodes everything except the unreserved set, one UTF-8 byte at a time.
    /// </summary>
    internal static string UriEncode(string value)
    {
        var sb = new StringBuilder();
        foreach (var b in Encoding.UTF8.GetBytes(value))
        {
            // Each byte is tested as a char, so any byte of 0x80 or above (part of a multi-byte
            // character) is always escaped: "é" becomes "%C3%A9" and a space becomes "%20".
            if (IsUnreserved((char)b))
                sb.Append((char)b);
            else
                sb.Append('%').Append(b.ToString("X2"));
        }
        return sb.ToString();
    }

    private static bool IsUnreserved(char c) =>
        (c >= 'A' && c <= 'Z') ||
        (c >= 'a' && c <= 'z') ||
        (c >= '0' && c <= '9') ||
        c == '-' || c == '_' || c == '.' || c == '~';

    /// <summary>
    /// Returns lowercase hex of the SHA-256 of the UTF-8 bytes.
    /// </summary>
    internal static string HashSha256(string data)
    {
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(data));
        return Convert.ToHexStringLower(bytes);
    }

    /// <summary>
    /// Each HMAC result keys the next step: "AWS4"+secret signs the date, then the region, then the
    /// service, then "aws4_request". Changing the order changes the key.
    /// </summary>
    internal static byte[] GetSignatureKey(string secretKey, string dateStamp, string region, string service)
    {
        var kDate = HmacSha256Bytes(Encoding.UTF8.GetBytes("AWS4" + secretKey), dateStamp);
        var kRegion = HmacSha256Bytes(kDate, region);
        var kService = HmacSha256Bytes(kRegion, service);
        return HmacSha256Bytes(kService, Aws4Request);
    }

    private static byte[] HmacSha256Bytes(byte[] key, string data)
    {
        using var hmac = new HMACSHA256(key);
        return hmac.ComputeHash(Encoding.UTF8.GetBytes(data));
    }

    private static string HmacSha256Hex(byte[] key, string data)
    {
        var bytes = HmacSha256Bytes(key, data);
        return Convert.ToHexStringLower(bytes);
    }
}
