/*
 * Carries Hawk authentication settings under fixed JSON names: id, key and algorithm, plus
 * optional Hawk fields that stay null unless supplied. A payload-hash flag and an unserialized
 * header string complete it.
 */
using System.Text.Json.Serialization;
using Qualetro.Modules.Testing.Domain.Enums;
namespace Qualetro.Modules.Testing.Domain.ValueObjects;

public record HawkAuthConfig : AuthConfig
{
    public override string Type => "hawk";

    [JsonPropertyName("hawkAuthId")]
    public string HawkAuthId { get; init; } = "";

    [JsonPropertyName("hawkAuthKey")]
    public string HawkAuthKey { get; init; } = "";

    /// <summary>
    /// There is no initializer, so a missing "algorithm" property leaves the enum's default value.
    /// </summary>
    [JsonPropertyName("algorithm")]
    public HawkAlgorithm Algorithm { get; init; }

    [JsonPropertyName("user")]
    public string? User { get; init; }

    [JsonPropertyName("nonce")]
    public string? Nonce { get; init; }

    [JsonPropertyName("ext")]
    public string? Ext { get; init; }

    [JsonPropertyName("app")]
    public string? App { get; init; }

    [JsonPropertyName("dlg")]
    public string? Dlg { get; init; }

    /// <summary>
    /// The timestamp is kept as a nullable string, with no parsing or range check here.
    /// </summary>
    [JsonPropertyName("timestamp")]
    public string? Timestamp { get; init; }

    [JsonPropertyName("includePayloadHash")]
    public bool IncludePayloadHash { get; init; }

    /// <summary>
    /// Excluded from JSON, so a resolved header is never read from or written to stored config.
    /// </summary>
    [JsonIgnore]
    public string? ResolvedAuthHeader { get; init; }
}
