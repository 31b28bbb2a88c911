namespace Qualetro.Modules.Notifications.Infrastructure.Services;

/// <summary>
/// A resolved recipient for email delivery. The display name and the user's
/// preferred time zone travel with the address.
/// </summary>
public sealed record EmailRecipient(long UserId, string UserName, string Email, string PreferredTimeZone);
