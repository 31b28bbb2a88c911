/*
 * Holds OAuth 1.0 signing settings as an immutable record serialized under camelCase keys, with
 * Type fixed to "oauth1".
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using Qualetro.Modules.Testing.Domain.Enums;

namespace Qualetro.Modules.Testing.Domain.ValueObjects;

public record OAuth1AuthConfig : AuthConfig
{
    public override string Type => "oauth1";

    [JsonPropertyName("signatureMethod")]
    public OAuth1SignatureMethod SignatureMethod { get; init; }

    /// <summary>
    /// The consumer and token credentials default to empty strings rather than null when their keys
    /// are absent from the JSON.
    /// </summary>
    [JsonPropertyName("consumerKey")]
    public string ConsumerKey { get; init; } = "";

    [JsonPropertyName("consumerSecret")]
    public string ConsumerSecret { get; init; } = "";

    [JsonPropertyName("accessToken")]
    public string AccessToken { get; init; } = "";

    [JsonPropertyName("tokenSecret")]
    public string TokenSecret { get; init; } = "";

    [JsonPropertyName("addDataTo")]
    public string AddDataTo { get; init; } = "header";

    [JsonPropertyName("callbackUrl")]
    public string CallbackUrl { get; init; }

    [JsonPropertyName("verifier")]
    public string Verifier { get; init; }

    /// <summary>
    /// Timestamp and Nonce have no initializer, so they are null when the JSON omits them, while
    /// Version falls back to "1.0".
    /// </summary>
    [JsonPropertyName("timestamp")]
    public string Timestamp { get; init; }

    [JsonPropertyName("nonce")]
    public string Nonce { get; init; }

    [JsonPropertyName("version")]
    public string Version { get; init; } = "1.0";

    [JsonPropertyName("realm")]
    public string Realm { get; init; }

    [JsonPropertyName("includeBodyHash")]
    public bool IncludeBodyHash { get; init; }

    [JsonPropertyName("addEmptyParamsToSignature")]
    public bool AddEmptyParamsToSignature { get; init; }

    /// <summary>
    /// Both resolved members are excluded from JSON; being init-only, they can be assigned only at
    /// construction or in a with-expression, and the dictionary stays null unless one is supplied.
    /// </summary>
    [JsonIgnore]
    public string ResolvedAuthHeader { get; init; }

    [JsonIgnore]
    public Dictionary<string, string> ResolvedAuthParams { get; init; }
}
