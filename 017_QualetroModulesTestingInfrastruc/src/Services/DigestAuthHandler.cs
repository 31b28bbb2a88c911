/*
 * Builds an HTTP Digest Authorization header for a request. ResolveDigestAuthAsync starts from the
 * realm, nonce, qop, opaque and algorithm in the config. When no nonce is set and retry is
 * allowed, it sends the request once through the proxy service and overlays the values from a
 * Digest 401 challenge. It then computes HA1, HA2 and the response hash with MD5 or SHA-256,
 * formats the header and returns it on a copy of the config. Without a nonce it returns the config
 * unchanged.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Qualetro.Modules.Testing.Domain.Enums;
using Qualetro.Modules.Testing.Domain.ValueObjects;

namespace Qualetro.Modules.Testing.Infrastructure.Services;

public partial class DigestAuthHandler : IDigestAuthHandler
{
    /// <summary>
    /// This is used only for the one challenge request.
    /// </summary>
    private readonly IHttpProxyService _httpProxyService;

    public DigestAuthHandler(IHttpProxyService httpProxyService)
    {
        _httpProxyService = httpProxyService;
    }

    public async Task<DigestAuthConfig> ResolveDigestAuthAsync(
        DigestAuthConfig config,
        string httpMethod,
        string requestUrl,
        string? requestBody,
        Dictionary<string, string>? existingHeaders,
        int timeoutSeconds,
        Shared.Security.ReadOnlyTargetGuard readOnlyTarget,
        CancellationToken ct)
    {
        // Use provided values or start with defaults
        var realm = config.Realm;
        var nonce = config.Nonce;
        var qop = config.Qop;
        var opaque = config.Opaque;
        var algorithm = config.Algorithm;

        // If nonce is not available and retry is allowed, send initial 401 request to get challenge
        if (string.IsNullOrEmpty(nonce) && !config.DisableRetry)
        {
            // The challenge request repeats the method and body and sends a copy of the existing
            // headers, or null when there are none.
            var challengeResult = await _httpProxyService.ExecuteRequestAsync(
                requestUrl, httpMethod,
                existingHeaders?.Count > 0 ? new Dictionary<string, string>(existingHeaders) : null,
                requestBody, timeoutSeconds, readOnlyTarget, ct);

            // A non-401 status or a non-Digest scheme leaves all the configured values in place.
            if (challengeResult.StatusCode == 401 &&
                challengeResult.Headers?.TryGetValue("WWW-Authenticate", out var wwwAuth) == true &&
                wwwAuth.StartsWith("Digest", StringComparison.OrdinalIgnoreCase))
            {
                var challengeParams = ParseWwwAuthenticate(wwwAuth);
                // Challenge values replace configured ones, and a parameter missing from the
                // challenge keeps its configured value.
                realm = challengeParams.GetValueOrDefault("realm") ?? realm;
                nonce = challengeParams.GetValueOrDefault("nonce") ?? nonce;
                qop = SelectQop(challengeParams.GetValueOrDefault("qop"), qop);
                opaque = challengeParams.GetValueOrDefault("opaque") ?? opaque;

                // The algorithm changes only when the challenge names one, and an unrecognised
                // name falls back to MD5.
                if (challengeParams.TryGetValue("algorithm", out var algStr))
                    algorithm = ParseAlgorithm(algStr);
            }
        }

        // If still no nonce, return unchanged (don't crash)
        if (string.IsNullOrEmpty(nonce))
            return config;

        // Compute response
        var cnonce = !string.IsNullOrEmpty(config.ClientNonce) ? config.ClientNonce : GenerateCnonce();
        // The default nonce count is the eight-hex-digit first use, "00000001".
        var nc = !string.IsNullOrEmpty(config.NonceCount) ? config.NonceCount : "00000001";
        // Path plus query is used both in HA2 and in the header's uri field, so the two always
        // agree.
        var uri = new Uri(requestUrl).PathAndQuery;

        var ha1 = ComputeHA1(algorithm, config.Username, realm ?? "", config.Password, nonce, cnonce);
        var ha2 = ComputeHA2(algorithm, httpMethod, uri, requestBody, qop);
        var response = ComputeResponse(ha1, nonce, nc, cnonce, qop, ha2, algorithm);

        var authHeader = BuildDigestHeader(
            config.Username, realm ?? "", nonce,
            uri, response, algorithm, cnonce, opaque, qop, nc);

        return config with { ResolvedAuthHeader = authHeader };
    }

    internal static Dictionary<string, string> ParseWwwAuthenticate(string header)
    {
        // Keys are case-insensitive, so "Realm" and "realm" fill the same slot, and a later
        // duplicate overwrites an earlier one.
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Strip "Digest " prefix
        var paramString = header.StartsWith("Digest ", StringComparison.OrdinalIgnoreCase)
            ? header["Digest ".Length..]
            : header;

        foreach (Match match in DigestParamRegex().Matches(paramString))
        {
            var key = match.Groups[1].Value.Trim();
            // Group 2 holds a quoted value and group 3 a bare token: 'realm="a b", qop=auth' gives
            // realm "a b" and qop "auth".
            var value = match.Groups[2].Success ? match.Groups[2].Value : match.Groups[3].Value;
            result[key] = value;
        }
        return result;
    }

    // A challenge may offer several qop options; one is picked, preferring the configured one,
    // then "auth", then the first offered.
    private static string? SelectQop(string? offered, string? configured)
    {
        if (offered is null)
            return configured;
        // For offered "auth-int, auth", configured null picks "auth" and configured "auth-int"
        // picks "auth-int". An offer with no options is returned as is, and an empty qop later
        // counts as no qop.
        var options = offered.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        if (options.Length == 0)
            return offered;
        return options.FirstOrDefault(o => string.Equals(o, configured, StringComparison.OrdinalIgnoreCase))
            ?? options.FirstOrDefault(o => string.Equals(o, "auth", StringComparison.OrdinalIgnoreCase))
            ?? options[0];
    }

    internal static string ComputeHA1(DigestAlgorithm algorithm, string username, string realm,
        string password, string nonce, string cnonce)
    {
        var ha1 = Hash($"{username}:{realm}:{password}", algorithm);
        // Session variants hash the first digest again with the nonce and client nonce.
        if (algorithm is DigestAlgorithm.MD5Sess or DigestAlgorithm.SHA256Sess)
            ha1 = Hash($"{ha1}:{nonce}:{cnonce}", algorithm);
        return ha1;
    }

    internal static string ComputeHA2(DigestAlgorithm algorithm, string method,
        string uri, string? body, string? qop)
    {
        // Only auth-int adds the body hash, with a null body hashed as empty.
        if (string.Equals(qop, "auth-int", StringComparison.OrdinalIgnoreCase))
        {
            var bodyHash = Hash(body ?? "", algorithm);
            return Hash($"{method.ToUpperInvariant()}:{uri}:{bodyHash}", algorithm);
        }
        return Hash($"{method.ToUpperInvariant()}:{uri}", algorithm);
    }

    internal static string ComputeResponse(string ha1, string nonce, string nc,
        string cnonce, string? qop, string ha2, DigestAlgorithm algorithm)
    {
        // With a qop the response also covers nc, cnonce and qop. Without one it uses the short
        // form "ha1:nonce:ha2".
        if (!string.IsNullOrEmpty(qop))
            return Hash($"{ha1}:{nonce}:{nc}:{cnonce}:{qop}:{ha2}", algorithm);
        return Hash($"{ha1}:{nonce}:{ha2}", algorithm);
    }

    internal static string BuildDigestHeader(string username, string realm, string nonce,
        string uri, string response, DigestAlgorithm algorithm,
        string cnonce, string? opaque, string? qop, string nc)
    {
        var sb = new StringBuilder();
        sb.Append($"Digest username=\"{username}\"");
        sb.Append($", realm=\"{realm}\"");
        sb.Append($", nonce=\"{nonce}\"");
        sb.Append($", uri=\"{uri}\"");
        sb.Append($", response=\"{response}\"");
        // The algorithm token is written unquoted.
        sb.Append($", algorithm={AlgorithmToString(algorithm)}");

        // nc and cnonce appear only with a qop, the same condition ComputeResponse uses.
        if (!string.IsNullOrEmpty(qop))
        {
            sb.Append($", qop={qop}");
            sb.Append($", nc={nc}");
            sb.Append($", cnonce=\"{cnonce}\"");
        }

        if (!string.IsNullOrEmpty(opaque))
            sb.Append($", opaque=\"{opaque}\"");

        return sb.ToString();
    }

    internal static string Hash(string data, DigestAlgorithm algorithm)
    {
        var bytes = Encoding.UTF8.GetBytes(data);
        byte[] hash;

        // Only the two SHA-256 variants use SHA-256, and every other value, including MD5Sess,
        // uses MD5.
        if (algorithm is DigestAlgorithm.SHA256 or DigestAlgorithm.SHA256Sess)
            hash = SHA256.HashData(bytes);
        else
            hash = MD5.HashData(bytes);

        return Convert.ToHexStringLower(hash);
    }

    internal static string GenerateCnonce()
    {
        // Eight random bytes give a 16-character lowercase hex client nonce.
        var bytes = new byte[8];
        using var rng = RandomNumberGenerator.Create();
        rng.GetBytes(bytes);
        return Convert.ToHexStringLower(bytes);
    }

    /// <summary>
    /// Trimming and upper-casing let "sha-256-sess" match, and any unrecognised name maps to MD5.
    /// </summary>
    internal static DigestAlgorithm ParseAlgorithm(string value) => value.Trim().ToUpperInvariant() switch
    {
        "MD5" => DigestAlgorithm.MD5,
        "MD5-SESS" => DigestAlgorithm.MD5Sess,
        "SHA-256" => DigestAlgorithm.SHA256,
        "SHA-256-SESS" => DigestAlgorithm.SHA256Sess,
        _ => DigestAlgorithm.MD5
    };

    internal static string AlgorithmToString(DigestAlgorithm algorithm) => algorithm switch
    {
        DigestAlgorithm.MD5 => "MD5",
        DigestAlgorithm.MD5Sess => "MD5-sess",
        DigestAlgorithm.SHA256 => "SHA-256",
        DigestAlgorithm.SHA256Sess => "SHA-256-sess",
        _ => "MD5"
    };

    /// <summary>
    /// It captures a word key, then either a quoted value with no inner quotes or a run up to
    /// whitespace or a comma.
    /// </summary>
    [GeneratedRegex(@"(\w+)=(?:""([^""]*)""|([^\s,]+))")]
    private static partial Regex DigestParamRegex();
}
