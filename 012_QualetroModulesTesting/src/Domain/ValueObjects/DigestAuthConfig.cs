/*
 * Holds digest authentication settings as an immutable record mapped to camelCase JSON keys, with
 * Type as the fixed discriminator "digest".
 */
using System.Text.Json.Serialization;
using Qualetro.Modules.Testing.Domain.Enums;

namespace Qualetro.Modules.Testing.Domain.ValueObjects;

public record DigestAuthConfig : AuthConfig
{
    public override string Type => "digest";

    [JsonPropertyName("username")]
    public string Username { get; init; } = "";

    [JsonPropertyName("password")]
    public string Password { get; init; } = "";

    [JsonPropertyName("disableRetry")]
    public bool DisableRetry { get; init; }

    /// <summary>
    /// Unlike Username and Password, this and the later strings have no default, so they stay null
    /// when the JSON omits them.
    /// </summary>
    [JsonPropertyName("realm")]
    public string Realm { get; init; }

    [JsonPropertyName("nonce")]
    public string Nonce { get; init; }

    [JsonPropertyName("algorithm")]
    public DigestAlgorithm Algorithm { get; init; }

    [JsonPropertyName("qop")]
    public string Qop { get; init; }

    [JsonPropertyName("nonceCount")]
    public string NonceCount { get; init; }

    [JsonPropertyName("clientNonce")]
    public string ClientNonce { get; init; }

    [JsonPropertyName("opaque")]
    public string Opaque { get; init; }

    /// <summary>
    /// JsonIgnore keeps this out of serialized JSON, so it never round-trips, and being init-only
    /// it is set only at construction or through a with-expression.
    /// </summary>
    [JsonIgnore]
    public string ResolvedAuthHeader { get; init; }
}
