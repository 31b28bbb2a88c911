/*
 * Builds a Hawk Authorization header string for one outgoing request. ComputeHawkAuthAsync
 * supplies a timestamp and nonce when the config has none and takes the host, port and path from
 * the URL. It can also hash the body, then joins these in BuildNormalizedString, signs the result
 * with ComputeMac and formats the header with BuildAuthorizationHeader. The same hash, ext, app
 * and dlg values go into both the signed string and the header. Nothing is awaited: the result is
 * a completed task holding a copy of the config with ResolvedAuthHeader set.
 */
using System.Security.Cryptography;
using System.Text;
using Qualetro.Modules.Testing.Domain.Enums;
using Qualetro.Modules.Testing.Domain.ValueObjects;

namespace Qualetro.Modules.Testing.Infrastructure.Services;

/// <summary>
/// Client-side Hawk authentication — computes the HMAC (SHA-1 or SHA-256) MAC and payload hash
/// in C#, then produces the Authorization header string.
///
/// Implements the Hawk protocol (v1).
/// </summary>
public class HawkAuthService : IHawkAuthService
{
    public Task<HawkAuthConfig> ComputeHawkAuthAsync(
        HawkAuthConfig config,
        string httpMethod,
        string requestUrl,
        string? requestBody,
        string? contentType)
    {
        // An empty string counts as unset, just like null, so it falls back to the current time in
        // Unix seconds.
        var timestamp = !string.IsNullOrEmpty(config.Timestamp) ? config.Timestamp : DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString();
        var nonce = !string.IsNullOrEmpty(config.Nonce) ? config.Nonce : GenerateNonce();

        // Parse URL components
        var uri = new Uri(requestUrl);
        var host = uri.Host.ToLowerInvariant();
        var port = uri.Port;
        var resource = uri.PathAndQuery;

        // Payload hash
        string? payloadHash = null;
        if (config.IncludePayloadHash)
        {
            // A null content type and body become empty strings, so a request with no body still
            // hashes "hawk.1.payload\n\n\n".
            payloadHash = ComputePayloadHash(config.Algorithm, contentType ?? "", requestBody ?? "");
        }

        // Normalized string (what gets MAC'd)
        var normalizedString = BuildNormalizedString(
            timestamp, nonce,
            httpMethod.ToUpperInvariant(), resource, host, port,
            payloadHash, config.Ext);
        // The app and dlg lines follow the ext line only when App is set, and a null Dlg still
        // adds an empty line.
        if (!string.IsNullOrEmpty(config.App))
            normalizedString += config.App + "\n" + (config.Dlg ?? "") + "\n";

        // Compute MAC
        var mac = ComputeMac(config.Algorithm, config.HawkAuthKey, normalizedString);

        // Build Authorization header
        var authHeader = BuildAuthorizationHeader(
            config.HawkAuthId, timestamp, nonce, mac,
            payloadHash, config.Ext, config.App, config.Dlg);

        return Task.FromResult(config with { ResolvedAuthHeader = authHeader });
    }

    internal static string BuildNormalizedString(
        string timestamp, string nonce, string method,
        string resource, string host, int port,
        string? payloadHash, string? ext)
    {
        var sb = new StringBuilder();
        // Field order and each trailing newline are part of the signed text, so any change here
        // changes the MAC.
        sb.Append("hawk.1.header\n");
        sb.Append(timestamp).Append('\n');
        sb.Append(nonce).Append('\n');
        sb.Append(method).Append('\n');
        sb.Append(resource).Append('\n');
        sb.Append(host).Append('\n');
        sb.Append(port).Append('\n');
        sb.Append(payloadHash ?? "").Append('\n');
        sb.Append(ext ?? "").Append('\n');
        return sb.ToString();
    }

    internal static string ComputePayloadHash(HawkAlgorithm algorithm, string contentType, string body)
    {
        // Hawk payload hash format per spec:
        // hawk.1.payload\n{content-type}\n{body}\n
        var mediaType = contentType.Split(';')[0].Trim().ToLowerInvariant();
        var payload = $"hawk.1.payload\n{mediaType}\n{body}\n";
        var bytes = Encoding.UTF8.GetBytes(payload);

        // Any algorithm value other than Sha1 falls through to SHA-256.
        var hash = algorithm == HawkAlgorithm.Sha1
            ? SHA1.HashData(bytes)
            : SHA256.HashData(bytes);

        return Convert.ToBase64String(hash);
    }

    internal static string ComputeMac(HawkAlgorithm algorithm, string key, string normalizedString)
    {
        // The key is used as the UTF-8 bytes of the string, not decoded from base64 or hex.
        var keyBytes = Encoding.UTF8.GetBytes(key);
        var msgBytes = Encoding.UTF8.GetBytes(normalizedString);

        var mac = algorithm == HawkAlgorithm.Sha1
            ? HMACSHA1.HashData(keyBytes, msgBytes)
            : HMACSHA256.HashData(keyBytes, msgBytes);

        return Convert.ToBase64String(mac);
    }

    private static string BuildAuthorizationHeader(
        string id, string timestamp, string nonce, string mac,
        string? hash, string? ext, string? app, string? dlg)
    {
        var sb = new StringBuilder();
        sb.Append($"Hawk id=\"{id}\", ts=\"{timestamp}\", nonce=\"{nonce}\"");

        // An empty hash or ext is left out of the header, while the signed string keeps an empty
        // line for it.
        if (!string.IsNullOrEmpty(hash))
            sb.Append($", hash=\"{hash}\"");

        if (!string.IsNullOrEmpty(ext))
            sb.Append($", ext=\"{ext}\"");

        sb.Append($", mac=\"{mac}\"");

        // dlg is written only alongside app, in line with how the signed string handles them.
        if (!string.IsNullOrEmpty(app))
        {
            sb.Append($", app=\"{app}\"");
            if (!string.IsNullOrEmpty(dlg))
                sb.Append($", dlg=\"{dlg}\"");
        }

        return sb.ToString();
    }

    private static string GenerateNonce()
    {
        // 8 random bytes give a 16-character lowercase hex nonce.
        var bytes = RandomNumberGenerator.GetBytes(8);
        return Convert.ToHexStringLower(bytes);
    }
}
