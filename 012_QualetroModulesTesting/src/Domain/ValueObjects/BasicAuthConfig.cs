using System.Text.Json.Serialization;

namespace Qualetro.Modules.Testing.Domain.ValueObjects;

/// <summary>
/// HTTP Basic credentials, sent as a base64 "Authorization: Basic" header.
/// </summary>
public record BasicAuthConfig : AuthConfig
{
    public override string Type => "basic";

    [JsonPropertyName("username")]
    public string Username { get; init; } = "";

    [JsonPropertyName("password")]
    public string Password { get; init; } = "";
}
