/*
 * Holds JWT authentication settings as an immutable record serialized under camelCase keys, with
 * Type fixed to "jwt"; PayloadJson, HeaderPrefix and AddTo have initializers, so an omitted key
 * leaves them as "{}", "Bearer" or "header".
 */
using System.Text.Json.Serialization;
using Qualetro.Modules.Testing.Domain.Enums;

namespace Qualetro.Modules.Testing.Domain.ValueObjects;

public record JwtAuthConfig : AuthConfig
{
    public override string Type => "jwt";

    [JsonPropertyName("algorithm")]
    public JwtAlgorithm Algorithm { get; init; }

    [JsonPropertyName("secret")]
    public string Secret { get; init; }

    [JsonPropertyName("secretBase64Encoded")]
    public bool SecretBase64Encoded { get; init; }

    [JsonPropertyName("privateKey")]
    public string PrivateKey { get; init; }

    [JsonPropertyName("payloadJson")]
    public string PayloadJson { get; init; } = "{}";

    [JsonPropertyName("customHeadersJson")]
    public string CustomHeadersJson { get; init; }

    [JsonPropertyName("headerPrefix")]
    public string HeaderPrefix { get; init; } = "Bearer";

    [JsonPropertyName("addTo")]
    public string AddTo { get; init; } = "header";

    /// <summary>
    /// JsonIgnore keeps the resolved token out of serialized JSON, so it is not stored or read back
    /// with the settings.
    /// </summary>
    [JsonIgnore]
    public string ResolvedToken { get; init; }
}
