/*
 * Declares a check of whether an email address is suppressed, and a way to record a suppression.
 */
namespace Qualetro.Modules.Notifications.Infrastructure.Services;

public interface IEmailSuppressionService
{
    Task<bool> IsSuppressedAsync(string email, CancellationToken ct = default);
    /// <summary>
    /// Records the reason and delivery status, plus an optional message id.
    /// </summary>
    Task SuppressAsync(string email, string reason, string deliveryStatus, string? messageId = null, CancellationToken ct = default);
}
