/*
 * Runs the Slack OAuth v2 install flow that ends with an incoming webhook URL for a channel.
 * BuildAuthorizationUrl serializes the caller's payload to JSON and encrypts it into the `state`
 * parameter. On the callback, ValidateState reverses that step and checks expiry, and
 * ExchangeCodeAsync trades the returned code for the webhook grant. Options and the purpose-bound
 * protector are fixed in the constructor and shared by every call. BuildAuthorizationUrl and
 * ExchangeCodeAsync refuse to run unless the options report themselves configured.
 */
using System.Net.Http.Json;
using System.Security;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Qualetro.Modules.Notifications.Contracts;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Notifications.Infrastructure.Services;

/// <summary>
/// Slack OAuth v2 implementation. Encrypts the pending user/organization
/// reference into the authorization state with <see cref="IDataProtectionProvider"/>
/// (survives the round trip through Slack without a server-side session) and
/// exchanges codes against the token URL with client authentication. The webhook
/// URL Slack returns is the sole credential and is never logged.
/// </summary>
public class SlackOAuthService : ISlackOAuthService
{
    /// <summary>
    /// Purpose tag for the state protector. Purpose-scoped so a captured state
    /// blob can never be replayed against another data-protected surface.
    /// </summary>
    private const string StateProtectorPurpose = "Qualetro.Notifications.SlackOAuthState.v1";

    /// <summary>
    /// A named client's registered handlers and settings apply only when CreateClient is called
    /// with this exact name.
    /// </summary>
    public const string HttpClientName = "SlackOAuth";

    private readonly SlackOAuthOptions _options;
    private readonly IDataProtector _stateProtector;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILogger<SlackOAuthService> _logger;

    public SlackOAuthService(
        IOptions<SlackOAuthOptions> options,
        IDataProtectionProvider dataProtectionProvider,
        IHttpClientFactory httpClientFactory,
        ILogger<SlackOAuthService> logger)
    {
        _options = options.Value;
        // Only a protector with this same purpose can unprotect the state, so ValidateState
        // succeeds only on blobs produced by BuildAuthorizationUrl.
        _stateProtector = dataProtectionProvider.CreateProtector(StateProtectorPurpose);
        _httpClientFactory = httpClientFactory;
        _logger = logger;
    }

    public bool IsConfigured => _options.IsConfigured;

    public string BuildAuthorizationUrl(SlackOAuthStatePayload payload)
    {
        EnsureConfigured();

        var json = System.Text.Json.JsonSerializer.Serialize(payload);
        // The payload, including its ExpiresAtUnix, travels encrypted and authenticated, so no
        // server-side record of the pending install is needed.
        var protectedState = _stateProtector.Protect(json);

        // Each value is percent-escaped. For example, scopes "incoming-webhook,chat:write" become
        // "incoming-webhook%2Cchat%3Awrite". AuthorizeUrl is inserted unescaped.
        return $"{_options.AuthorizeUrl}" +
               $"?client_id={Uri.EscapeDataString(_options.ClientId)}" +
               $"&scope={Uri.EscapeDataString(_options.Scopes)}" +
               $"&redirect_uri={Uri.EscapeDataString(_options.RedirectUri)}" +
               $"&state={Uri.EscapeDataString(protectedState)}";
    }

    /// <summary>
    /// There is no configuration check here: decrypting depends only on the data protector.
    /// </summary>
    public SlackOAuthStatePayload ValidateState(string protectedState)
    {
        SlackOAuthStatePayload? payload;
        try
        {
            var json = _stateProtector.Unprotect(protectedState);
            payload = System.Text.Json.JsonSerializer.Deserialize<SlackOAuthStatePayload>(json);
        }
        catch (Exception ex) when (ex is not SecurityException)
        {
            // CryptographicException (bad/tampered blob) or JsonException
            throw new SecurityException("Slack OAuth state is invalid or has been tampered with.", ex);
        }

        // JSON text "null" deserializes without error to a null payload, so this case is separate
        // from the catch.
        if (payload is null)
        {
            throw new SecurityException("Slack OAuth state payload was empty.");
        }

        // The comparison is in whole Unix seconds, so a payload is still accepted in the second it
        // expires. With ExpiresAtUnix 1000, now 1000 passes and now 1001 throws.
        if (payload.ExpiresAtUnix < DateTimeOffset.UtcNow.ToUnixTimeSeconds())
        {
            throw new SecurityException("Slack OAuth state has expired. Please restart the connection flow.");
        }

        return payload;
    }

    public async Task<SlackWebhookGrant> ExchangeCodeAsync(string code, CancellationToken ct = default)
    {
        EnsureConfigured();

        var http = _httpClientFactory.CreateClient(HttpClientName);
        // The client secret is sent in the form body. redirect_uri repeats the value used in the
        // authorization URL, as OAuth requires for the exchange.
        using var form = new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["code"] = code,
            ["client_id"] = _options.ClientId,
            ["client_secret"] = _options.ClientSecret,
            ["redirect_uri"] = _options.RedirectUri
        });

        using var response = await http.PostAsync(_options.TokenUrl, form, ct);
        // Only the status code and Slack's response body are logged; the code and the client
        // secret are not.
        if (!response.IsSuccessStatusCode)
        {
            var body = await response.Content.ReadAsStringAsync(ct);
            _logger.LogWarning("Slack token exchange failed with HTTP {Status}: {Body}",
                (int)response.StatusCode, body);
            throw new ConflictException("Slack did not accept the authorization code. Please try connecting again.",
                "SLACK_OAUTH_FAILED");
        }

        // Slack reports many failures as HTTP 200 with ok=false, so the body flag is checked after
        // the status.
        var parsed = await response.Content.ReadFromJsonAsync<SlackOAuthResponse>(ct);
        if (parsed is null || !parsed.Ok)
        {
            _logger.LogWarning("Slack token exchange returned ok=false: {Error}", parsed?.Error);
            throw new ConflictException(
                "Slack rejected the connection (" + (parsed?.Error ?? "unknown_error") + "). Please try connecting again.",
                "SLACK_OAUTH_FAILED");
        }

        // A successful exchange without a webhook URL cannot be used, because the URL is the only
        // thing the grant delivers.
        if (parsed.IncomingWebhook is null || string.IsNullOrWhiteSpace(parsed.IncomingWebhook.Url))
        {
            throw new ConflictException("Slack did not return an incoming webhook. Make sure a channel was selected during install.",
                "SLACK_OAUTH_NO_WEBHOOK");
        }

        // A blank channel falls back to "Slack channel" and a null team name to "Slack". An empty
        // team name is passed through as is.
        return new SlackWebhookGrant(
            parsed.IncomingWebhook.Url,
            string.IsNullOrWhiteSpace(parsed.IncomingWebhook.Channel) ? "Slack channel" : parsed.IncomingWebhook.Channel,
            parsed.Team?.Name ?? "Slack");
    }

    /// <summary>
    /// This guard makes callers fail fast with a coded ConflictException instead of building a URL
    /// or posting with missing settings.
    /// </summary>
    private void EnsureConfigured()
    {
        if (!_options.IsConfigured)
        {
            throw new ConflictException(
                "The Slack app is not configured for this deployment. Connect a channel with a webhook URL instead.",
                "SLACK_OAUTH_NOT_CONFIGURED");
        }
    }

    /// <summary>
    /// Slack token exchange response shape. Only the fields Qualetro needs.
    /// </summary>
    private record SlackOAuthResponse
    {
        /// <summary>
        /// A response missing "ok" deserializes with Ok false and is treated as a rejection.
        /// </summary>
        [JsonPropertyName("ok")] public bool Ok { get; init; }
        [JsonPropertyName("error")] public string? Error { get; init; }
        [JsonPropertyName("incoming_webhook")] public SlackIncomingWebhook? IncomingWebhook { get; init; }
        [JsonPropertyName("team")] public SlackTeam? Team { get; init; }
    }

    private record SlackIncomingWebhook
    {
        [JsonPropertyName("url")] public string? Url { get; init; }
        [JsonPropertyName("channel")] public string? Channel { get; init; }
    }

    private record SlackTeam
    {
        [JsonPropertyName("name")] public string? Name { get; init; }
    }
}
