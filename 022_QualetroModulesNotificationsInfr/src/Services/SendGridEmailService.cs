/*
 * Sends one EmailRequest through SendGrid after three gates: disabled sending returns true, an
 * empty API key returns false, and a suppressed recipient returns true. The call goes through a
 * Polly pipeline that retries thrown exceptions and transient status codes. If the last outcome is
 * still an exception or a transient status, SendAsync throws; any other non-success status is
 * logged and returns false. Success and the skip cases both return true, so the caller cannot tell
 * them apart.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Polly;
using Polly.Retry;
using Qualetro.Modules.Notifications.Contracts;
using Qualetro.Modules.Notifications.Infrastructure.Configuration;
using SendGrid;
using SendGrid.Helpers.Mail;
using System.Text.RegularExpressions;

namespace Qualetro.Modules.Notifications.Infrastructure.Services;

/// <summary>
/// Background-job-safe email sender: the real SendGrid send, wrapped in a Polly retry, so a
/// transient provider failure throws out of <see cref="SendAsync"/> and lets Hangfire's automatic
/// retry (plus this in-process retry) ride out a short outage. Permanent failures return
/// <c>false</c> and are not retried.
/// </summary>
public partial class SendGridEmailService : IEmailSender
{
    /// <summary>
    /// The client is built once from the API key in settings, so the key is fixed for the life of
    /// this instance.
    /// </summary>
    private readonly ISendGridClient _client;
    private readonly EmailSettings _settings;
    private readonly IEmailSuppressionService _suppression;
    private readonly ILogger<SendGridEmailService> _logger;
    private readonly ResiliencePipeline<Response> _retryPipeline;

    public SendGridEmailService(
        IOptions<EmailSettings> settings,
        IEmailSuppressionService suppression,
        ILogger<SendGridEmailService> logger)
    {
        _settings = settings.Value;
        _suppression = suppression;
        _logger = logger;
        _client = new SendGridClient(_settings.SendGrid.ApiKey);
        // MaxRetryAttempts of 3 allows up to four calls in total. The exponential backoff from a 2
        // second base waits about 2, 4 and then 8 seconds between them.
        _retryPipeline = new ResiliencePipelineBuilder<Response>()
            .AddRetry(new RetryStrategyOptions<Response>
            {
                MaxRetryAttempts = 3,
                Delay = TimeSpan.FromSeconds(2),
                BackoffType = DelayBackoffType.Exponential,
                ShouldHandle = new PredicateBuilder<Response>()
                    .Handle<Exception>()
                    .HandleResult(r => EmailTransientFailure.IsTransient((int)r.StatusCode)),
                OnRetry = args =>
                {
                    // AttemptNumber counts from zero, so the first retry logs attempt 1. For a
                    // retry caused by a status code, Outcome.Exception is null and the warning
                    // carries no exception.
                    _logger.LogWarning(args.Outcome.Exception,
                        "Transient SendGrid email failure (attempt {Attempt}); retrying in {Delay}",
                        args.AttemptNumber + 1, args.RetryDelay);
                    return ValueTask.CompletedTask;
                },
            })
            .Build();
    }

    public async Task<bool> SendAsync(EmailRequest request, CancellationToken cancellationToken = default)
    {
        if (!_settings.Enabled)
        {
            _logger.LogDebug("Email sending is disabled. Skipping email to {Email}", request.RecipientEmail);
            return true;
        }

        // IsNullOrEmpty lets a whitespace-only key through to the send.
        if (string.IsNullOrEmpty(_settings.SendGrid.ApiKey))
        {
            _logger.LogWarning("SendGrid API key is not configured. Skipping email to {Email}", request.RecipientEmail);
            return false;
        }

        // A suppressed address counts as success, so the job is not retried for it.
        if (await _suppression.IsSuppressedAsync(request.RecipientEmail, cancellationToken))
        {
            _logger.LogInformation("Email to {Email} is on the suppression list; skipping send", request.RecipientEmail);
            return true;
        }

        var from = new EmailAddress(_settings.SendGrid.SenderEmail, _settings.SendGrid.SenderName);
        var to = new EmailAddress(request.RecipientEmail, request.RecipientName);
        // The fallback only removes tags. Entities such as "&amp;" stay as written in the
        // plain-text part.
        var plainText = request.PlainTextBody ?? StripHtml(request.HtmlBody);

        // One message carries both the plain-text and HTML parts, with the same subject.
        var msg = MailHelper.CreateSingleEmail(from, to, request.Subject, plainText, request.HtmlBody);
        if (request.Metadata != null)
            foreach (var (key, value) in request.Metadata)
                msg.AddCustomArg(key, value);

        // Headers go onto the message's first personalization via AddHeader.
        if (request.Headers != null)
            foreach (var (key, value) in request.Headers)
                msg.AddHeader(key, value);

        Response response;
        try
        {
            // The pipeline returns the last response once retries run out, so a transient status
            // can still reach the checks below.
            response = await _retryPipeline.ExecuteAsync(
                async ct => await _client.SendEmailAsync(msg, ct),
                cancellationToken);
        }
        catch (Exception ex)
        {
            // An exception here survived every retry; it is logged and rethrown unchanged so an
            // outer job runner can schedule another attempt.
            _logger.LogWarning(ex,
                "Transient SendGrid exception sending email to {Email} after retries; will be retried",
                request.RecipientEmail);
            throw;
        }

        if (response.IsSuccessStatusCode)
        {
            _logger.LogInformation(
                "Email sent successfully to {Email} with subject '{Subject}'",
                request.RecipientEmail, request.Subject);
            return true;
        }

        // The response body is read only on failure, for the log entries below.
        var responseBody = await response.Body.ReadAsStringAsync(cancellationToken);
        if (EmailTransientFailure.IsTransient((int)response.StatusCode))
        {
            _logger.LogWarning(
                "Transient SendGrid status {Status} sending email to {Email} after retries; will be retried. Body: {Body}",
                response.StatusCode, request.RecipientEmail, responseBody);
            // Throwing turns a transient status that outlasted every retry into a job failure,
            // instead of a false that would end the attempt.
            throw new InvalidOperationException($"SendGrid returned transient status {(int)response.StatusCode} for {request.RecipientEmail}");
        }

        _logger.LogError(
            "Permanent SendGrid failure sending email to {Email}. Status: {Status}, Body: {Body}",
            request.RecipientEmail, response.StatusCode, responseBody);
        // A non-transient, non-success status, such as a rejected request, returns false and is
        // not retried.
        return false;
    }

    private static string StripHtml(string html)
    {
        // This removes every match of the tag pattern, so "<b>Hi</b> there" becomes "Hi there".
        return HtmlTagRegex().Replace(html, string.Empty);
    }

    /// <summary>
    /// The pattern matches from a '&lt;' up to the next '&gt;'; a '&lt;' with no closing '&gt;'
    /// after it stays in the text.
    /// </summary>
    [GeneratedRegex(@"<[^>]*>")]
    private static partial Regex HtmlTagRegex();
}
