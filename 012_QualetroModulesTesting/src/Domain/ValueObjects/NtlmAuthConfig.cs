/*
 * Stores NTLM credentials for a request: username and password default to empty strings, while
 * domain and workstation stay null unless given.
 */
using System.Text.Json.Serialization;
namespace Qualetro.Modules.Testing.Domain.ValueObjects;

public record NtlmAuthConfig : AuthConfig
{
    public override string Type => "ntlm";

    [JsonPropertyName("username")]
    public string Username { get; init; } = "";

    [JsonPropertyName("password")]
    public string Password { get; init; } = "";

    [JsonPropertyName("domain")]
    public string? Domain { get; init; }

    [JsonPropertyName("workstation")]
    public string? Workstation { get; init; }
}
