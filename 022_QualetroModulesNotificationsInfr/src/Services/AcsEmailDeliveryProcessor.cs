using System.Security.Cryptography;
using System.Text;
using Azure.Messaging.EventGrid;
using Azure.Messaging.EventGrid.SystemEvents;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Qualetro.Modules.Notifications.Infrastructure.Configuration;

namespace Qualetro.Modules.Notifications.Infrastructure.Services;

/// <summary>
/// Handles ACS Event Grid webhook deliveries (Azure Communication Services emailing).
/// Three responsibilities: (1) auth, via a shared secret;
/// (2) the Event Grid subscription-validation handshake; and (3) recording delivery outcomes —
/// hard failures are added to the suppression list so those addresses are not mailed again,
/// while all other outcomes are only logged.
/// </summary>
public class AcsEmailDeliveryProcessor
{
    // Statuses that mean the recipient cannot/should not receive mail at this address.
    private static readonly HashSet<string> HardFailStatuses = new(StringComparer.OrdinalIgnoreCase)
    {
        "Bounced", "Failed", "Suppressed"
    };

    private readonly IEmailSuppressionService _suppression;
    private readonly AcsEventGridSettings _settings;
    private readonly ILogger<AcsEmailDeliveryProcessor> _logger;

    public AcsEmailDeliveryProcessor(
        IEmailSuppressionService suppression,
        IOptions<AcsEventGridSettings> settings,
        ILogger<AcsEmailDeliveryProcessor> logger)
    {
        _suppression = suppression;
        _settings = settings.Value;
        _logger = logger;
    }

    /// <summary>
    /// Constant-time comparison of the provided shared secret. Fails closed
    /// when the secret isn't configured — rather than accepting unauthenticated input.
    /// </summary>
    public bool IsAuthorized(string? providedSecret)
    {
        var expected = _settings.WebhookSecret;
        if (string.IsNullOrEmpty(expected))
        {
            _logger.LogError("AcsEventGrid:WebhookSecret is not configured; rejecting delivery-report webhook");
            return false;
        }

        // A null or empty secret is rejected before comparing, so an empty header can never match.
        if (string.IsNullOrEmpty(providedSecret))
            return false;

        // FixedTimeEquals returns false on differing lengths without comparing content, so only
        // the length can leak through timing, not the secret's bytes.
        return CryptographicOperations.FixedTimeEquals(
            Encoding.UTF8.GetBytes(providedSecret),
            Encoding.UTF8.GetBytes(expected));
    }

    /// <summary>
    /// Processes an Event Grid batch. Returns the handshake code when the payload is a
    /// subscription-validation event (the webhook must echo it back), otherwise null.
    /// </summary>
    public async Task<string?> ProcessAsync(string body, CancellationToken ct)
    {
        // ParseMany throws on a malformed body; nothing here catches that, so the exception
        // reaches the caller.
        var events = EventGridEvent.ParseMany(BinaryData.FromString(body));

        foreach (var evt in events)
        {
            // Events that are not system events are skipped silently.
            if (!evt.TryGetSystemEventData(out var systemData))
                continue;

            // Subscription validation: Event Grid POSTs a probe and expects validationCode back.
            if (systemData is SubscriptionValidationEventData validation)
            {
                _logger.LogInformation("ACS Event Grid subscription validation handshake received");
                // Returning here ends the loop, so any events after a validation event in the same
                // batch are not processed.
                return validation.ValidationCode;
            }

            if (systemData is AcsEmailDeliveryReportReceivedEventData report)
                await HandleReportAsync(report, ct);
        }

        return null;
    }

    private async Task HandleReportAsync(AcsEmailDeliveryReportReceivedEventData report, CancellationToken ct)
    {
        // Comparison against HardFailStatuses ignores case, so any casing of "Bounced", "Failed"
        // or "Suppressed" counts as a hard failure.
        var status = report.Status.ToString() ?? string.Empty;

        // A report with a blank recipient is never suppressed, even when its status is a hard
        // failure, because there is no address to record.
        if (string.IsNullOrWhiteSpace(report.Recipient) || !HardFailStatuses.Contains(status))
        {
            _logger.LogDebug(
                "ACS delivery report for {Recipient}: status {Status} — no suppression",
                report.Recipient,
                status);
            return;
        }

        // The reason is the lower-cased status (for example "bounced"), and the original status
        // text is passed as well.
        await _suppression.SuppressAsync(
            report.Recipient,
            status.ToLowerInvariant(),
            status,
            report.MessageId,
            ct);
    }
}
