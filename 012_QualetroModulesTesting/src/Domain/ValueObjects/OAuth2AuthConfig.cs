using System.Text.Json.Serialization;
using Qualetro.Modules.Testing.Domain.Enums;

namespace Qualetro.Modules.Testing.Domain.ValueObjects;

/// <summary>
/// OAuth 2.0 client settings. Field names are pinned by JsonPropertyName; ResolvedAccessToken is
/// set per request from a stored or freshly fetched token and is never written to JSON.
/// </summary>
public record OAuth2AuthConfig : AuthConfig
{
    public override string Type => "oauth2";

    [JsonPropertyName("grantType")]
    public OAuth2GrantType GrantType { get; init; }

    [JsonPropertyName("tokenUrl")]
    public string TokenUrl { get; init; } = "";

    [JsonPropertyName("authUrl")]
    public string? AuthUrl { get; init; }

    [JsonPropertyName("callbackUrl")]
    public string? CallbackUrl { get; init; }

    [JsonPropertyName("clientId")]
    public string ClientId { get; init; } = "";

    [JsonPropertyName("clientSecret")]
    public string ClientSecret { get; init; } = "";

    [JsonPropertyName("scope")]
    public string? Scope { get; init; }

    [JsonPropertyName("audience")]
    public string? Audience { get; init; }

    [JsonPropertyName("state")]
    public string? State { get; init; }

    /// <summary>
    /// PKCE applies to the authorization code grant, adding a code verifier and challenge to that
    /// flow.
    /// </summary>
    [JsonPropertyName("usePkce")]
    public bool UsePkce { get; init; }

    /// <summary>
    /// Defaults to "Bearer" when JSON omits it, and is the word placed before the token in the
    /// header.
    /// </summary>
    [JsonPropertyName("headerPrefix")]
    public string HeaderPrefix { get; init; } = "Bearer";

    [JsonPropertyName("clientAuth")]
    public OAuth2ClientAuth ClientAuth { get; init; }

    /// <summary>
    /// Defaults to true, so JSON without "autoRefresh" still refreshes automatically.
    /// </summary>
    [JsonPropertyName("autoRefresh")]
    public bool AutoRefresh { get; init; } = true;

    /// <summary>
    /// Resource owner credentials are used only by the password grant.
    /// </summary>
    [JsonPropertyName("resourceOwnerUsername")]
    public string? ResourceOwnerUsername { get; init; }

    [JsonPropertyName("resourceOwnerPassword")]
    public string? ResourceOwnerPassword { get; init; }

    [JsonPropertyName("refreshTokenUrl")]
    public string? RefreshTokenUrl { get; init; }

    [JsonPropertyName("customTokenParameters")]
    public Dictionary<string, string>? CustomTokenParameters { get; init; }

    [JsonPropertyName("customAuthParameters")]
    public Dictionary<string, string>? CustomAuthParameters { get; init; }

    [JsonPropertyName("customRefreshParameters")]
    public Dictionary<string, string>? CustomRefreshParameters { get; init; }

    /// <summary>
    /// A JSON round-trip drops this token, so it has to be resolved again after deserializing.
    /// </summary>
    [JsonIgnore]
    public string? ResolvedAccessToken { get; init; }
}
