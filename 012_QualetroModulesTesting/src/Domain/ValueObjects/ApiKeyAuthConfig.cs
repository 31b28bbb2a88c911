using System.Text.Json.Serialization;

namespace Qualetro.Modules.Testing.Domain.ValueObjects;

/// <summary>
/// An API key sent as a header or a query parameter named KeyName; In is "header" or "query".
/// </summary>
public record ApiKeyAuthConfig : AuthConfig
{
    public override string Type => "apiKey";

    [JsonPropertyName("keyName")]
    public string KeyName { get; init; } = "";

    [JsonPropertyName("keyValue")]
    public string KeyValue { get; init; } = "";

    [JsonPropertyName("in")]
    public string In { get; init; } = "header";
}
