namespace Qualetro.Modules.Notifications.Contracts;

/// <summary>
/// Slack app settings (configuration section "SlackOAuth"). The flow is available only when the
/// client id, client secret and redirect URI are all set.
/// </summary>
public class SlackOAuthOptions
{
    public string ClientId { get; set; } = string.Empty;
    public string ClientSecret { get; set; } = string.Empty;
    public string RedirectUri { get; set; } = string.Empty;
    public string Scopes { get; set; } = "incoming-webhook";
    public string AuthorizeUrl { get; set; } = "https://slack.com/oauth/v2/authorize";
    public string TokenUrl { get; set; } = "https://slack.com/api/oauth.v2.access";

    public bool IsConfigured =>
        !string.IsNullOrWhiteSpace(ClientId)
        && !string.IsNullOrWhiteSpace(ClientSecret)
        && !string.IsNullOrWhiteSpace(RedirectUri);
}
