namespace Qualetro.Modules.Notifications.Contracts;

/// <summary>
/// The incoming webhook Slack grants on a completed install. WebhookUrl is the credential.
/// </summary>
public record SlackWebhookGrant(
    string WebhookUrl,
    string ChannelName,
    string TeamName);
