using Hangfire;

namespace Qualetro.Modules.Notifications.Infrastructure.Services;

/// <summary>
/// Hangfire job interface for background email processing
/// </summary>
public interface IEmailSender
{
    /// <summary>
    /// Send email immediately via configured provider
    /// </summary>
    [AutomaticRetry(Attempts = 5, DelaysInSeconds = [60, 300, 900, 3600, 21600], OnAttemptsExceeded = AttemptsExceededAction.Fail)]
    Task<bool> SendAsync(EmailRequest request, CancellationToken cancellationToken = default);
}
