namespace Qualetro.Modules.Notifications.Infrastructure.Configuration;

/// <summary>
/// Settings of the Azure Communication Services Event Grid delivery-report webhook, bound from
/// the "AcsEventGrid" configuration section.
/// </summary>
public class AcsEventGridSettings
{
    /// <summary>
    /// Shared secret that the webhook caller must present; with none, every delivery is rejected.
    /// </summary>
    public string? WebhookSecret { get; set; }
}
