namespace Qualetro.Modules.Notifications.Contracts;

/// <summary>
/// Public API surface for the Notifications module. Other modules MUST depend on this interface only;
/// Notifications internals are off-limits per the module boundary architecture test.
/// </summary>
public interface INotificationsModule
{
    /// <summary>
    /// Count is per organization; callers outside the module get only the number, never the webhook
    /// rows.
    /// </summary>
    Task<int> GetWebhookCountAsync(long organizationId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Sends an email verification link to a new user. Fire-and-forget from the caller's perspective.
    /// </summary>
    Task SendEmailVerificationAsync(string recipientEmail, string recipientName, string verificationToken, CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes the same verification token as SendEmailVerificationAsync, so the welcome mail can
    /// carry the link too; a null token means the address is already verified (welcome only).
    /// </summary>
    Task SendWelcomeAsync(string recipientEmail, string? recipientName, string? verificationToken, CancellationToken cancellationToken = default);

    /// <summary>
    /// Unlike the other sends, no recipient name is taken; the invite is addressed by email alone.
    /// </summary>
    Task SendOrgInviteAsync(
        string recipientEmail,
        string inviteToken,
        string organizationName,
        string inviterName,
        string roleLabel,
        CancellationToken cancellationToken = default);
}
