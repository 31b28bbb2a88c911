/*
 * Holds AWS Signature Version 4 credentials and signing scope for a request. Region and service
 * get defaults when absent from JSON, and a header map sits outside serialization.
 */
using System.Text.Json.Serialization;
namespace Qualetro.Modules.Testing.Domain.ValueObjects;

public record AwsSigV4AuthConfig : AuthConfig
{
    public override string Type => "awsSigv4";

    [JsonPropertyName("accessKey")]
    public string AccessKey { get; init; } = "";

    [JsonPropertyName("secretKey")]
    public string SecretKey { get; init; } = "";

    [JsonPropertyName("sessionToken")]
    public string? SessionToken { get; init; }

    [JsonPropertyName("region")]
    public string Region { get; init; } = "us-east-1";

    [JsonPropertyName("service")]
    public string Service { get; init; } = "execute-api";

    /// <summary>
    /// JsonIgnore keeps this map out of JSON in both directions, so only the input fields above
    /// persist.
    /// </summary>
    [JsonIgnore]
    public Dictionary<string, string>? ResolvedHeaders { get; init; }
}
