/*
 * Positional record bundling digest entries with the recipient, category and link values a
 * template renders.
 */
using System.Web;

namespace Qualetro.Modules.Notifications.Infrastructure.Services;

public record DigestTemplateModel(
    string UserName,
    string CategoryDisplayName,
    string Category,
    List<DigestEntry> Entries,
    string BaseUrl,
    string? UnsubscribeUrl = null,
    string? RecipientTimeZone = null
);
