/*
 * Turns a resolved auth configuration into the headers and query parameters a request should
 * carry, or into null when nothing is to be added. Build picks exactly one case by the config's
 * runtime type and its guard conditions, fills two key-case-insensitive dictionaries, and wraps
 * them in an AppliedAuth record. NoneAuthConfig, NtlmAuthConfig, any config whose guard fails and
 * any unmatched type all end in null.
 */
using Qualetro.Modules.Testing.Domain.ValueObjects;

namespace Qualetro.Modules.Testing.Infrastructure.Services;

internal sealed record AppliedAuth(
    IReadOnlyDictionary<string, string> Headers,
    IReadOnlyDictionary<string, string> QueryParams);

internal static class AuthRequestApplier
{
    public static AppliedAuth? Build(AuthConfig config)
    {
        // Keys ignore case, so a later write to "authorization" would replace an existing
        // "Authorization" entry rather than add a second one.
        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var queryParams = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        switch (config)
        {
            case NoneAuthConfig:
                return null;

            // A null or empty token fails this guard, reaches the default branch and yields null,
            // so no bare "Bearer " header is produced.
            case BearerAuthConfig bearer when !string.IsNullOrEmpty(bearer.Token):
                headers["Authorization"] = $"Bearer {bearer.Token}";
                break;

            // There is no guard here, so even empty credentials produce a header. Username "a" and
            // password "b" become the UTF-8 bytes of "a:b" in Base64.
            case BasicAuthConfig basic:
                var credentials = Convert.ToBase64String(
                    System.Text.Encoding.UTF8.GetBytes($"{basic.Username}:{basic.Password}"));
                headers["Authorization"] = $"Basic {credentials}";
                break;

            // The In value is compared case-sensitively. Any value other than "header" or "query",
            // or an empty key name, falls to the default branch and yields null.
            case ApiKeyAuthConfig apiKey when apiKey.In == "header" && !string.IsNullOrEmpty(apiKey.KeyName):
                headers[apiKey.KeyName] = apiKey.KeyValue;
                break;

            case ApiKeyAuthConfig apiKey when apiKey.In == "query" && !string.IsNullOrEmpty(apiKey.KeyName):
                queryParams[apiKey.KeyName] = apiKey.KeyValue;
                break;

            case OAuth2AuthConfig oauth2 when !string.IsNullOrEmpty(oauth2.ResolvedAccessToken):
                headers["Authorization"] = $"{oauth2.HeaderPrefix} {oauth2.ResolvedAccessToken}";
                break;

            case JwtAuthConfig jwt when !string.IsNullOrEmpty(jwt.ResolvedToken):
                // Any AddTo value other than "queryParam" sends the token in the Authorization
                // header. The query parameter name is always "token".
                if (jwt.AddTo == "queryParam")
                    queryParams["token"] = jwt.ResolvedToken;
                else
                    headers["Authorization"] = $"{jwt.HeaderPrefix} {jwt.ResolvedToken}";
                break;

            case OAuth1AuthConfig oauth1 when !string.IsNullOrEmpty(oauth1.ResolvedAuthHeader):
                headers["Authorization"] = oauth1.ResolvedAuthHeader;
                break;

            // This case is reached only when the header case above did not match. The header form
            // therefore wins when both a header and params are resolved.
            case OAuth1AuthConfig oauth1 when oauth1.ResolvedAuthParams is { Count: > 0 } && oauth1.AddDataTo == "url":
                foreach (var kvp in oauth1.ResolvedAuthParams)
                    queryParams[kvp.Key] = kvp.Value;
                break;

            case DigestAuthConfig digest when !string.IsNullOrEmpty(digest.ResolvedAuthHeader):
                headers["Authorization"] = digest.ResolvedAuthHeader;
                break;

            // Each resolved header is copied and replaces any entry with the same name.
            case AwsSigV4AuthConfig aws when aws.ResolvedHeaders is { Count: > 0 }:
                foreach (var kvp in aws.ResolvedHeaders)
                    headers[kvp.Key] = kvp.Value;
                break;

            case HawkAuthConfig hawk when !string.IsNullOrEmpty(hawk.ResolvedAuthHeader):
                headers["Authorization"] = hawk.ResolvedAuthHeader;
                break;

            case NtlmAuthConfig:
                return null;

            default:
                return null;
        }

        // Callers receive either null or an AppliedAuth with at least one entry, never an empty
        // one.
        if (headers.Count == 0 && queryParams.Count == 0)
            return null;

        return new AppliedAuth(headers, queryParams);
    }
}
