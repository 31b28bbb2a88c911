using System.Text.RegularExpressions;
using Azure;
using Azure.Communication.Email;
using Azure.Identity;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Polly;
using Polly.Retry;
using Qualetro.Modules.Notifications.Infrastructure.Configuration;

namespace Qualetro.Modules.Notifications.Infrastructure.Services;

/// <summary>
/// Azure Communication Services Email implementation of IEmailSender.
/// </summary>
public partial class AzureCommunicationEmailService : IEmailSender
{
    private readonly EmailSettings _settings;
    private readonly IEmailSuppressionService _suppression;
    private readonly ILogger<AzureCommunicationEmailService> _logger;
    private readonly EmailClient? _client;
    private readonly ResiliencePipeline _retryPipeline;

    public AzureCommunicationEmailService(
        IOptions<EmailSettings> settings,
        IEmailSuppressionService suppression,
        IHostEnvironment environment,
        ILogger<AzureCommunicationEmailService> logger)
    {
        _settings = settings.Value;
        _suppression = suppression;
        _logger = logger;

        // With no endpoint the client stays null, and every send then returns false before any
        // network call.
        if (!string.IsNullOrWhiteSpace(_settings.AzureCommunication.Endpoint))
        {
            // Azure CLI and Visual Studio credentials are only allowed in development;
            // interactive browser sign-in is never used.
            var isDevelopment = environment.IsDevelopment();
            // In production only non-interactive credentials such as managed identity or
            // environment variables remain available.
            var credentialOptions = new DefaultAzureCredentialOptions
            {
                ExcludeAzureCliCredential = !isDevelopment,
                ExcludeVisualStudioCredential = !isDevelopment,
                ExcludeInteractiveBrowserCredential = true,
            };

            var credential = new DefaultAzureCredential(credentialOptions);
            _client = new EmailClient(new Uri(_settings.AzureCommunication.Endpoint), credential);
        }

        // Retry-only pipeline (no circuit breaker): transient ACS failures are retried with
        // exponential backoff; a failure that outlasts the retries is rethrown to the caller.
        _retryPipeline = new ResiliencePipelineBuilder()
            .AddRetry(new RetryStrategyOptions
            {
                MaxRetryAttempts = 3,
                Delay = TimeSpan.FromSeconds(2),
                BackoffType = DelayBackoffType.Exponential,
                ShouldHandle = new PredicateBuilder<object>()
                    .Handle<RequestFailedException>(ex => EmailTransientFailure.IsTransient(ex.Status)),
                OnRetry = args =>
                {
                    _logger.LogWarning(args.Outcome.Exception,
                        "Transient ACS email failure (attempt {Attempt}); retrying in {Delay}",
                        args.AttemptNumber + 1,
                        args.RetryDelay);
                    return ValueTask.CompletedTask;
                }
            })
            .Build();
    }

    /// <inheritdoc />
    /// <exception cref="RequestFailedException">
    /// A transient ACS failure (throttling/5xx) survived the retry pipeline — rethrown so the
    /// queue worker reschedules the email instead of declaring it permanently failed.
    /// </exception>
    public async Task<bool> SendAsync(EmailRequest request, CancellationToken cancellationToken = default)
    {
        // A disabled sender reports success so callers do not retry or mark the email as failed.
        if (!_settings.Enabled)
        {
            _logger.LogDebug("Email sending is disabled. Skipping email to {Email}", request.RecipientEmail);
            return true;
        }

        // A missing endpoint returns false, which is a failed send, unlike a disabled sender.
        if (_client == null)
        {
            _logger.LogWarning("Azure Communication Services endpoint is not configured. Skipping email to {Email}", request.RecipientEmail);
            return false;
        }

        // A suppressed recipient counts as a success, so the queue does not retry an address that
        // is meant to stay unmailed.
        if (await _suppression.IsSuppressedAsync(request.RecipientEmail, cancellationToken))
        {
            _logger.LogInformation(
                "Email to {Email} is on the suppression list; skipping send",
                request.RecipientEmail);
            return true;
        }

        var fromAddress = _settings.AzureCommunication.SenderAddress;
        // When there is no plain-text body one is built by removing tags from the HTML; entities
        // such as &amp; are left in place.
        var plainText = request.PlainTextBody ?? StripHtml(request.HtmlBody);

        var emailMessage = new EmailMessage(
            senderAddress: fromAddress,
            recipientAddress: request.RecipientEmail,
            content: new EmailContent(request.Subject)
            {
                Html = request.HtmlBody,
                PlainText = plainText
            });

        // Add custom headers if provided (e.g., for email threading like In-Reply-To)
        if (request.Headers != null)
        {
            foreach (var (key, value) in request.Headers)
            {
                // Headers.Add throws on a duplicate key, so callers must not supply the same
                // header twice.
                emailMessage.Headers.Add(key, value);
            }
        }

        try
        {
            await _retryPipeline.ExecuteAsync(async ct =>
            {
                // WaitUntil.Started returns once ACS accepts the message, so true here means
                // queued, not delivered.
                var emailSendOperation = await _client.SendAsync(WaitUntil.Started, emailMessage, ct);
                
                // Note: ACS returns email send ID. We check the final delivery status via Event Grid webhooks.
                _logger.LogInformation(
                    "Email queued successfully via ACS to {Email} with subject '{Subject}' (OperationId: {OperationId})",
                    request.RecipientEmail, 
                    request.Subject,
                    emailSendOperation.Id);
            }, cancellationToken);

            return true;
        }
        catch (RequestFailedException ex) when (!EmailTransientFailure.IsTransient(ex.Status))
        {
            _logger.LogError(ex, "Permanent ACS failure sending email to {Email}. Status: {Status}, ErrorCode: {ErrorCode}",
                request.RecipientEmail, ex.Status, ex.ErrorCode);
            return false;
        }
        // Transient exhausted — rethrown (no catch-all).
    }

    private static string StripHtml(string html)
    {
        // Matches each "<...>" span; a lone "<" without a closing ">" is kept.
        return HtmlTagRegex().Replace(html, string.Empty);
    }

    [GeneratedRegex("<[^>]*>")]
    private static partial Regex HtmlTagRegex();
}
