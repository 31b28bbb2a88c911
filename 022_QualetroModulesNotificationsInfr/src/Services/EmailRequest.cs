namespace Qualetro.Modules.Notifications.Infrastructure.Services;

/// <summary>
/// A single, fully-rendered transactional email ready to hand to a provider —
/// the rendered subject/HTML/plain-text plus optional tracking metadata,
/// headers, and a per-request verified-recipient flag.
/// </summary>
public record EmailRequest(
    string RecipientEmail,
    string RecipientName,
    string Subject,
    string HtmlBody,
    string? PlainTextBody = null,
    Dictionary<string, string>? Metadata = null,
    Dictionary<string, string?>? Headers = null,
    bool RequireVerifiedRecipient = false);
