namespace Qualetro.Modules.Notifications.Infrastructure.Services;

/// <summary>
/// View model for a single notification email rendered at delivery time from
/// explicit notification fields.
/// </summary>
public record EmailTemplateModel(
    string? UserName,
    string? Title,
    string? Message,
    string? ActionUrl,
    string? ActionText,
    string? ProjectName,
    DateTime CreatedAt,
    string? BaseUrl,
    string? UnsubscribeUrl = null,
    string? EventCategory = null,
    string? RecipientTimeZone = null);

/// <summary>
/// One actionable-event entry within a digest, rendered into the digest
/// templates.
/// </summary>
public record DigestEntry(
    string? Title,
    string? Message,
    string? ActorUserName,
    string EventType,
    DateTime CreatedAt,
    string? ActionUrl = null);
