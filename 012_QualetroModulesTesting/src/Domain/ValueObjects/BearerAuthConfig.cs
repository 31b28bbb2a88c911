using System.Text.Json.Serialization;

namespace Qualetro.Modules.Testing.Domain.ValueObjects;

/// <summary>
/// A fixed bearer token, sent as "Authorization: Bearer {Token}".
/// </summary>
public record BearerAuthConfig : AuthConfig
{
    public override string Type => "bearer";

    [JsonPropertyName("token")]
    public string Token { get; init; } = "";
}
