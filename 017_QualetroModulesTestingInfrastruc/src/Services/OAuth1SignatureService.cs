/*
 * Produces OAuth 1.0 request-signing data. GenerateAuthDataAsync gathers the oauth_ parameters and
 * merges them with query-string and form-encoded body parameters. It builds the signature base
 * string from the HTTP method, the normalized URL and the sorted, encoded pairs, then signs it
 * with the consumer and token secrets. It returns a copy of the config that carries either an
 * Authorization header value or the parameter dictionary. The helpers below handle strict
 * percent-encoding, nonce creation, HMAC signing and body hashing.
 */
using System.Security.Cryptography;
using System.Text;
using System.Web;
using Qualetro.Modules.Testing.Domain.Enums;
using Qualetro.Modules.Testing.Domain.ValueObjects;

namespace Qualetro.Modules.Testing.Infrastructure.Services;

public class OAuth1SignatureService : IOAuth1SignatureService
{
    public Task<OAuth1AuthConfig> GenerateAuthDataAsync(
        OAuth1AuthConfig config,
        string httpMethod,
        string requestUrl,
        string requestBody)
    {
        // A caller-supplied timestamp or nonce is used as is, which makes the signature
        // reproducible. Otherwise the current Unix seconds and a fresh random nonce are used.
        var timestamp = string.IsNullOrEmpty(config.Timestamp)
            ? DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString()
            : config.Timestamp;

        var nonce = !string.IsNullOrEmpty(config.Nonce) ? config.Nonce : GenerateNonce();

        // Collect oauth_ params (sorted via SortedDictionary)
        var oauthParams = new SortedDictionary<string, string>(StringComparer.Ordinal)
        {
            ["oauth_consumer_key"] = config.ConsumerKey,
            ["oauth_nonce"] = nonce,
            ["oauth_signature_method"] = SignatureMethodToString(config.SignatureMethod),
            ["oauth_timestamp"] = timestamp,
            ["oauth_version"] = config.Version,
        };

        // Optional token, callback and verifier parameters are added only when non-empty, so they
        // appear in both the signature and the output only when set.
        if (!string.IsNullOrEmpty(config.AccessToken))
            oauthParams["oauth_token"] = config.AccessToken;

        if (!string.IsNullOrEmpty(config.CallbackUrl))
            oauthParams["oauth_callback"] = config.CallbackUrl;

        if (!string.IsNullOrEmpty(config.Verifier))
            oauthParams["oauth_verifier"] = config.Verifier;

        // A body hash is added only when requested and the body is non-empty. It uses SHA-256 for
        // HmacSha256 and SHA-1 for every other method.
        if (config.IncludeBodyHash && !string.IsNullOrEmpty(requestBody))
            oauthParams["oauth_body_hash"] = ComputeBodyHash(requestBody, config.SignatureMethod);

        // Build signature base string
        var uri = new Uri(requestUrl);
        // Drops the query and fragment and omits a default port. For example, https on port 443
        // adds nothing, while port 8080 adds ":8080".
        var normalizedUrl = $"{uri.Scheme}://{uri.Host}{(uri.IsDefaultPort ? "" : ":" + uri.Port)}{uri.AbsolutePath}";

        // Collect query string params
        var queryParams = HttpUtility.ParseQueryString(uri.Query);

        // Combine all params (oauth + query + body if form-encoded)
        var signingParams = new SortedDictionary<string, string>(StringComparer.Ordinal);
        // The oauth parameters go in first, so a query or body parameter with the same name
        // replaces them. A key repeated in the query arrives comma-joined, so "a=1&a=2" yields
        // "1,2".
        foreach (var (key, value) in oauthParams)
            signingParams[key] = value;

        foreach (var key in queryParams.AllKeys)
        {
            // ParseQueryString puts a value that has no "=" under a null key. Such entries are
            // skipped here.
            if (key is not null)
                signingParams[key] = queryParams[key]!;
        }

        // If body is form-encoded, include those params
        if (!string.IsNullOrEmpty(requestBody) && IsFormEncoded(requestBody))
        {
            // A form body is parsed the same way as the query, and its values override query
            // values with the same name.
            var bodyParams = HttpUtility.ParseQueryString(requestBody);
            foreach (var key in bodyParams.AllKeys)
            {
                if (key is not null)
                    signingParams[key] = bodyParams[key]!;
            }
        }

        // When empty values are excluded, any parameter with an empty value (such as "a=" in the
        // query) is removed before signing.
        if (!config.AddEmptyParamsToSignature)
        {
            foreach (var key in signingParams.Where(p => string.IsNullOrEmpty(p.Value)).Select(p => p.Key).ToList())
                signingParams.Remove(key);
        }

        // Each key and value is encoded separately, and the pairs are joined in ordinal key order.
        var paramString = string.Join("&",
            signingParams.Select(p => $"{PercentEncode(p.Key)}={PercentEncode(p.Value)}"));

        // The URL and the joined parameter string are encoded once more. This turns the "&" and
        // "=" inside the parameter string into %26 and %3D.
        var signatureBaseString = $"{httpMethod.ToUpperInvariant()}&{PercentEncode(normalizedUrl)}&{PercentEncode(paramString)}";

        // Compute signing key: PercentEncode(consumerSecret) & PercentEncode(tokenSecret)
        var signingKey = PercentEncode(config.ConsumerSecret) + "&" + PercentEncode(config.TokenSecret);

        // Compute signature
        var signature = ComputeSignature(config.SignatureMethod, signatureBaseString, signingKey);

        // The signature is added only after signing, so it is never part of its own base string.
        oauthParams["oauth_signature"] = signature;

        // Only the exact value "header" selects header output. Any other value returns the
        // parameter dictionary.
        if (config.AddDataTo == "header")
        {
            var headerParams = oauthParams.Select(p => $"{PercentEncode(p.Key)}=\"{PercentEncode(p.Value)}\"");
            // The realm is neither percent-encoded nor included in the signature.
            var realmPart = !string.IsNullOrEmpty(config.Realm) ? $"realm=\"{config.Realm}\", " : "";
            var authHeader = $"OAuth {realmPart}{string.Join(", ", headerParams)}";

            return Task.FromResult(config with { ResolvedAuthHeader = authHeader });
        }
        else
        {
            var resolvedParams = new Dictionary<string, string>(oauthParams);
            return Task.FromResult(config with { ResolvedAuthParams = resolvedParams });
        }
    }

    /// <summary>
    /// 16 random bytes give a 32-character lowercase hex nonce.
    /// </summary>
    internal static string GenerateNonce()
    {
        var bytes = new byte[16];
        using var rng = RandomNumberGenerator.Create();
        rng.GetBytes(bytes);
        return Convert.ToHexStringLower(bytes);
    }

    /// <summary>RFC 3986 strict percent-encoding — uppercase hex, unreserved chars left as-is.</summary>
    internal static string PercentEncode(string value)
    {
        if (string.IsNullOrEmpty(value)) return "";

        // Encodes UTF-8 bytes, so "é" becomes %C3%A9, and a space becomes %20 rather than "+".
        var sb = new StringBuilder(value.Length * 2);
        foreach (var b in Encoding.UTF8.GetBytes(value))
        {
            if (IsUnreserved(b))
                sb.Append((char)b);
            else
                sb.Append($"%{b:X2}");
        }
        return sb.ToString();
    }

    /// <summary>Unreserved chars per RFC 3986: A-Z a-z 0-9 - . _ ~ (tilde is NOT encoded in RFC 5849).</summary>
    private static bool IsUnreserved(byte b) =>
        (b >= (byte)'A' && b <= (byte)'Z') ||
        (b >= (byte)'a' && b <= (byte)'z') ||
        (b >= (byte)'0' && b <= (byte)'9') ||
        b == (byte)'-' || b == (byte)'.' || b == (byte)'_' || b == (byte)'~';

    /// <summary>
    /// PLAINTEXT returns the signing key itself, so secrets "cs" and "ts" give "cs&amp;ts".
    /// RSA-SHA1 throws.
    /// </summary>
    private static string ComputeSignature(OAuth1SignatureMethod method, string baseString, string signingKey) => method switch
    {
        OAuth1SignatureMethod.HmacSha1 => ComputeHmac(baseString, signingKey, HashAlgorithmName.SHA1),
        OAuth1SignatureMethod.HmacSha256 => ComputeHmac(baseString, signingKey, HashAlgorithmName.SHA256),
        OAuth1SignatureMethod.Plaintext => signingKey,
        OAuth1SignatureMethod.RsaSha1 => throw new NotSupportedException("RSA-SHA1 requires a private key. This signature method is not yet supported."),
        _ => throw new ArgumentOutOfRangeException(nameof(method), method, "Unsupported signature method.")
    };

    private static string ComputeHmac(string data, string key, HashAlgorithmName algorithm)
    {
        var keyBytes = Encoding.UTF8.GetBytes(key);
        var dataBytes = Encoding.UTF8.GetBytes(data);

        // Any algorithm other than SHA-256 falls through to HMAC-SHA1.
        var hashBytes = algorithm == HashAlgorithmName.SHA256
            ? HMACSHA256.HashData(keyBytes, dataBytes)
            : HMACSHA1.HashData(keyBytes, dataBytes);

        return Convert.ToBase64String(hashBytes);
    }

    private static string ComputeBodyHash(string body, OAuth1SignatureMethod method)
    {
        var bodyBytes = Encoding.UTF8.GetBytes(body);
        var hashBytes = method == OAuth1SignatureMethod.HmacSha256
            ? SHA256.HashData(bodyBytes)
            : SHA1.HashData(bodyBytes);

        return Convert.ToBase64String(hashBytes);
    }

    /// <summary>
    /// These strings are the values sent as oauth_signature_method.
    /// </summary>
    internal static string SignatureMethodToString(OAuth1SignatureMethod method) => method switch
    {
        OAuth1SignatureMethod.HmacSha1 => "HMAC-SHA1",
        OAuth1SignatureMethod.HmacSha256 => "HMAC-SHA256",
        OAuth1SignatureMethod.RsaSha1 => "RSA-SHA1",
        OAuth1SignatureMethod.Plaintext => "PLAINTEXT",
        _ => throw new ArgumentOutOfRangeException(nameof(method))
    };

    /// <summary>
    /// This is a heuristic. "a=1&amp;b=2" counts as form data, while a JSON body such as {"a":"="}
    /// does not, because of its leading "{".
    /// </summary>
    private static bool IsFormEncoded(string body) =>
        body.Contains('=') && !body.TrimStart().StartsWith('{') && !body.TrimStart().StartsWith('<');
}
