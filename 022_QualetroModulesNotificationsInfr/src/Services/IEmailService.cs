/*
 * Declares sending one email request, with optional cancellation, and returns a boolean result.
 */
namespace Qualetro.Modules.Notifications.Infrastructure.Services;

public interface IEmailService
{
    Task<bool> SendEmailAsync(EmailRequest request, CancellationToken cancellationToken = default);
}
