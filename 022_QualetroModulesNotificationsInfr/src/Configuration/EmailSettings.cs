namespace Qualetro.Modules.Notifications.Infrastructure.Configuration;

/// <summary>
/// Settings of outgoing e-mail, bound from the "Email" configuration section.
/// </summary>
public class EmailSettings
{
    /// <summary>
    /// When false, no e-mail is sent: the senders report success without sending.
    /// </summary>
    public bool Enabled { get; set; }

    /// <summary>
    /// The sender to use: "AzureCommunication" selects Azure Communication Services; any other
    /// value (or none) selects SendGrid.
    /// </summary>
    public string? Provider { get; set; }

    /// <summary>
    /// SendGrid credentials and sender identity.
    /// </summary>
    public SendGridSettings SendGrid { get; set; } = new();

    /// <summary>
    /// Azure Communication Services endpoint and sender address.
    /// </summary>
    public AzureCommunicationSettings AzureCommunication { get; set; } = new();

    /// <summary>
    /// Settings of the rendered templates.
    /// </summary>
    public EmailTemplateSettings Templates { get; set; } = new();

    /// <summary>
    /// Settings of the signed unsubscribe links.
    /// </summary>
    public UnsubscribeSettings Unsubscribe { get; set; } = new();
}

/// <summary>
/// SendGrid settings ("Email:SendGrid").
/// </summary>
public class SendGridSettings
{
    public string? ApiKey { get; set; }
    public string SenderEmail { get; set; } = string.Empty;
    public string? SenderName { get; set; }
}

/// <summary>
/// Azure Communication Services settings ("Email:AzureCommunication").
/// </summary>
public class AzureCommunicationSettings
{
    public string? Endpoint { get; set; }
    public string SenderAddress { get; set; } = string.Empty;
}

/// <summary>
/// Template settings ("Email:Templates").
/// </summary>
public class EmailTemplateSettings
{
    /// <summary>
    /// The web application's base URL used to build links in mails; the shipped default counts
    /// as "no override" for <c>RegionAwareEmailLinkResolver</c>.
    /// </summary>
    public string BaseUrl { get; set; } = "https://app.qualetro.dev";
}

/// <summary>
/// Unsubscribe link settings ("Email:Unsubscribe").
/// </summary>
public class UnsubscribeSettings
{
    /// <summary>
    /// HMAC key that signs unsubscribe tokens; with none, no link is produced.
    /// </summary>
    public string? SigningKey { get; set; }

    /// <summary>
    /// Base URL of the unsubscribe endpoint; falls back to <see cref="EmailTemplateSettings.BaseUrl"/>.
    /// </summary>
    public string? BaseUrl { get; set; }

    /// <summary>
    /// How many days a token stays valid.
    /// </summary>
    public int TokenExpiryDays { get; set; } = 30;
}
