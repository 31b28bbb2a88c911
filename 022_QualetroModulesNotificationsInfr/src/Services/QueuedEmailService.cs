using Hangfire;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Qualetro.Modules.Identity.Contracts;
using Qualetro.Modules.Notifications;
using Qualetro.Modules.Notifications.Contracts;
using Qualetro.Modules.Notifications.Infrastructure.Configuration;

namespace Qualetro.Modules.Notifications.Infrastructure.Services;

/// <summary>
/// Email sender that enqueues the actual provider call as a Hangfire background job rather than
/// sending inline. Keeps callers from blocking on the provider's network/retry latency.
///
/// <para>
/// Gated by the same <c>Email:Enabled</c> toggle as <see cref="SendGridEmailService"/>: when email
/// sending is disabled, the send is skipped (returns success) and nothing is enqueued.
/// </para>
///
/// <para>
/// Failures inside the background job surface as Hangfire job retries/failures rather than a
/// boolean from <see cref="SendEmailAsync"/> — this is a deliberate trade for low-stakes transactional
/// mail. Callers that need authoritative delivery confirmation should keep injecting
/// <see cref="IEmailSender"/> directly instead.
/// </para>
/// </summary>
public class QueuedEmailService : IEmailService
{
    /// <summary>
    /// Jobs are placed on this named queue. Only workers listening on "email" will run them.
    /// </summary>
    public const string QueueName = "email";

    private readonly IBackgroundJobClient _backgroundJobClient;
    private readonly IIdentityModule _identity;
    private readonly EmailSettings _settings;
    private readonly ILogger<QueuedEmailService> _logger;

    public QueuedEmailService(
        IBackgroundJobClient backgroundJobClient,
        IIdentityModule identity,
        IOptions<EmailSettings> settings,
        ILogger<QueuedEmailService> logger)
    {
        _backgroundJobClient = backgroundJobClient;
        _identity = identity;
        _settings = settings.Value;
        _logger = logger;
    }

    /// <inheritdoc />
    public async Task<bool> SendEmailAsync(EmailRequest request, CancellationToken cancellationToken = default)
    {
        if (!_settings.Enabled)
        {
            _logger.LogDebug("Email sending is disabled. Skipping email to {Email}", request.RecipientEmail);
            // A disabled toggle reports success, so callers cannot tell a skip from a send.
            return true;
        }

        // Gate lifecycle mail on a verified recipient — those flows can fire before verification.
        // Resolved here, on the enqueue path, not in the background job: SendGridEmailService can
        // run in a worker with no Identity module registered.
        if (request.RequireVerifiedRecipient
            && !await _identity.IsEmailVerifiedAsync(request.RecipientEmail, cancellationToken))
        {
            _logger.LogInformation(
                "Email to {Email} skipped: lifecycle mail requires a verified recipient",
                request.RecipientEmail);
            // An unverified recipient also reports success, so the gated flow carries on without
            // error.
            return true;
        }

        // Argument is serialized by Hangfire; the worker resolves the concrete IEmailSender at
        // execution time, so its constructor dependencies (e.g. IEmailSuppressionService)
        // are resolved by the worker DI scope.
        _backgroundJobClient.Enqueue<IEmailSender>(
            QueueName,
            sender => sender.SendAsync(request, CancellationToken.None));

        // CancellationToken.None is passed to the job because the caller's token cannot be carried
        // into the worker and may already be cancelled when the job runs.
        _logger.LogDebug("Email to {Email} enqueued for delivery", request.RecipientEmail);
        // Returning true here means the job was enqueued. Delivery failures only appear as
        // Hangfire job retries or failures.
        return true;
    }
}
