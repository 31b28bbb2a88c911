using Qualetro.Shared.Events;

namespace Qualetro.Modules.Notifications.Infrastructure.Services;

/// <summary>
/// Email template rendering service
/// </summary>
public interface IEmailTemplateService
{
    /// <summary>
    /// Render email template
    /// </summary>
    Task<string> RenderTemplateAsync(string templateName, EmailTemplateModel model, CancellationToken cancellationToken = default);

    /// <summary>
    /// Render digest email template
    /// </summary>
    Task<string> RenderDigestTemplateAsync(DigestTemplateModel model, CancellationToken cancellationToken = default);

    /// <summary>
    /// Render the invoice paid email template
    /// </summary>
    Task<string> RenderInvoicePaidAsync(InvoicePaidEmailModel model, CancellationToken cancellationToken = default);

    /// <summary>
    /// Render the waitlist confirmation email template
    /// </summary>
    Task<string> RenderWaitlistConfirmationAsync(EmailTemplateModel model, CancellationToken cancellationToken = default);
}
