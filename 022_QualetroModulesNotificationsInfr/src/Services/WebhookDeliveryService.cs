using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Hangfire;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Qualetro.Modules.Notifications.Domain.Entities;
using Qualetro.Modules.Notifications.Domain.Enums;
using Qualetro.Modules.Notifications.Infrastructure.Data;
using Qualetro.Modules.Notifications.Infrastructure.Services.Templates;
using Qualetro.Shared.Events;
using Qualetro.Shared.Tenancy;

namespace Qualetro.Modules.Notifications.Infrastructure.Services;

/// <summary>
/// Implementation of <see cref="IWebhookDeliveryService"/>. A lifecycle event becomes one
/// <see cref="WebhookDelivery"/> row per matching webhook (same organization, org-level or same
/// project, subscribed to the event type), and each row is sent by a Hangfire job. A send is an
/// HTTP POST through the SSRF-protected "WebhookClient", signed with the webhook's secret
/// (HMAC-SHA256 of the body in <c>X-Qualetro-Signature</c>). A failed send is retried with
/// exponential backoff until the webhook's MaxRetries is used up, then marked failed.
/// </summary>
public class WebhookDeliveryService : IWebhookDeliveryService
{
    /// <summary>
    /// Must match the name under which the SSRF-protected client is registered, or CreateClient
    /// returns a client without that protection.
    /// </summary>
    internal const string HttpClientName = "WebhookClient";
    internal const string TestEventType = "webhook.test";
    /// <summary>
    /// A sweep sends at most this many due deliveries; the rest wait for the next run.
    /// </summary>
    private const int RetryBatchSize = 100;

    private readonly NotificationsDbContext _dbContext;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IBackgroundJobClient _backgroundJobClient;
    private readonly IEmailLinkResolver _linkResolver;
    private readonly ILogger<WebhookDeliveryService> _logger;

    public WebhookDeliveryService(
        NotificationsDbContext dbContext,
        IHttpClientFactory httpClientFactory,
        IBackgroundJobClient backgroundJobClient,
        IEmailLinkResolver linkResolver,
        ILogger<WebhookDeliveryService> logger)
    {
        _dbContext = dbContext;
        _httpClientFactory = httpClientFactory;
        _backgroundJobClient = backgroundJobClient;
        _linkResolver = linkResolver;
        _logger = logger;
    }

    public async Task EnqueueDeliveriesAsync(LifecycleEvent lifecycleEvent, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(lifecycleEvent);
        // Runs from background fan-out with no current organization; every query names the
        // organization itself.
        using var _ = TenantFilterSuppression.Suppress();

        // A null ProjectId means an org-level webhook; an event with no project therefore reaches
        // only org-level webhooks.
        var candidates = await _dbContext.Webhooks
            .Where(w => w.OrganizationId == lifecycleEvent.OrganizationId
                        && w.IsEnabled
                        && !w.IsDeleted
                        && (w.ProjectId == null || w.ProjectId == lifecycleEvent.ProjectId))
            .ToListAsync(ct);

        var eventType = lifecycleEvent.LifecycleEventType;
        // ShouldTriggerForEvent is a domain method, so the event filter runs in memory on the
        // already loaded candidates.
        var matching = candidates.Where(w => w.ShouldTriggerForEvent(eventType)).ToList();
        if (matching.Count == 0)
        {
            return;
        }

        // Read once and shared by every payload built for this event.
        var baseUrl = _linkResolver.GetAppShellBaseUrl();
        var deliveries = matching
            .Select(w => WebhookDelivery.Create(
                w.OrganizationId,
                w.Id,
                eventType,
                BuildPayload(w.Provider, eventType, lifecycleEvent, baseUrl),
                lifecycleEvent.RelatedEntityId,
                lifecycleEvent.RelatedEntityType))
            .ToList();

        _dbContext.WebhookDeliveries.AddRange(deliveries);
        // Saving first gives each delivery its identity Id, which the jobs need; if the save
        // fails, no job is enqueued.
        await _dbContext.SaveChangesAsync(ct);

        foreach (var delivery in deliveries)
        {
            // Copied into a local so the job expression captures the value, not the entity.
            var deliveryId = delivery.Id;
            // Hangfire serializes the call and resolves IWebhookDeliveryService again when the job
            // runs, on its own scope.
            _backgroundJobClient.Enqueue<IWebhookDeliveryService>(s => s.DeliverWebhookAsync(deliveryId));
        }

        _logger.LogInformation(
            "Enqueued {Count} webhook deliveries for event {EventType} in org {OrgId}",
            deliveries.Count, eventType, lifecycleEvent.OrganizationId);
    }

    public async Task DeliverWebhookAsync(long deliveryId)
    {
        using var _ = TenantFilterSuppression.Suppress();

        var delivery = await _dbContext.WebhookDeliveries
            .Include(d => d.Webhook)
            .FirstOrDefaultAsync(d => d.Id == deliveryId);
        if (delivery is null)
        {
            _logger.LogWarning("Webhook delivery {DeliveryId} not found", deliveryId);
            return;
        }

        // A delivery that already finished (e.g. a duplicate job) is not sent again.
        if (delivery.Status is WebhookDeliveryStatus.Delivered or WebhookDeliveryStatus.Failed)
        {
            return;
        }

        // No token flows from a Hangfire job, so the send is not cancelled from here.
        await AttemptAsync(delivery, delivery.Webhook, allowRetry: true, CancellationToken.None);
    }

    public async Task ProcessRetryQueueAsync()
    {
        using var _ = TenantFilterSuppression.Suppress();

        var now = DateTime.UtcNow;
        // Oldest due first; only ids are loaded because each delivery is re-read with its webhook
        // by DeliverWebhookAsync.
        var dueIds = await _dbContext.WebhookDeliveries
            .Where(d => d.Status == WebhookDeliveryStatus.Retrying && d.NextRetryAt != null && d.NextRetryAt <= now)
            .OrderBy(d => d.NextRetryAt)
            .Select(d => d.Id)
            .Take(RetryBatchSize)
            .ToListAsync();

        foreach (var id in dueIds)
        {
            try
            {
                await DeliverWebhookAsync(id);
            }
            catch (Exception ex)
            {
                // One broken delivery must not stop the sweep.
                _logger.LogError(ex, "Webhook retry of delivery {DeliveryId} failed", id);
            }
        }
    }

    public async Task<long> SendTestWebhookAsync(long webhookId, CancellationToken ct = default)
    {
        using var _ = TenantFilterSuppression.Suppress();

        // Looked up by internal id with the tenant filter off, so any organization's webhook is
        // found; the caller decides which ids are allowed.
        var webhook = await _dbContext.Webhooks.FirstOrDefaultAsync(w => w.Id == webhookId, ct)
            ?? throw new InvalidOperationException($"Webhook {webhookId} not found.");

        // The related entity of a test delivery is the webhook itself.
        var delivery = WebhookDelivery.Create(
            webhook.OrganizationId,
            webhook.Id,
            TestEventType,
            BuildTestPayload(webhook),
            webhook.PublicId,
            nameof(Webhook));
        _dbContext.WebhookDeliveries.Add(delivery);
        // Saved before sending so the row and its Id exist even when the attempt throws.
        await _dbContext.SaveChangesAsync(ct);

        // The test is sent at once and never retried, so the caller sees its outcome.
        await AttemptAsync(delivery, webhook, allowRetry: false, ct);
        return delivery.Id;
    }

    private async Task AttemptAsync(WebhookDelivery delivery, Webhook webhook, bool allowRetry, CancellationToken ct)
    {
        // A disabled or deleted webhook fails at once, with no HTTP call and no retry.
        if (!webhook.IsEnabled || webhook.IsDeleted)
        {
            delivery.MarkFailed("Webhook is disabled or deleted.");
            await _dbContext.SaveChangesAsync(ct);
            return;
        }

        int? statusCode = null;
        string? responseBody = null;
        string? error = null;
        var success = false;

        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, webhook.Url)
            {
                Content = new StringContent(delivery.PayloadJson, Encoding.UTF8, "application/json")
            };
            // Unix seconds; the same string is sent in the header and fed into the signature.
            var timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString();
            request.Headers.Add("X-Qualetro-Event", delivery.EventType);
            request.Headers.Add("X-Qualetro-Delivery", delivery.PublicId.ToString());
            request.Headers.Add("X-Qualetro-Timestamp", timestamp);
            request.Headers.Add("X-Qualetro-Signature", "sha256=" + Sign(webhook.Secret, timestamp, delivery.PayloadJson));

            var client = _httpClientFactory.CreateClient(HttpClientName);
            using var response = await client.SendAsync(request, ct);
            statusCode = (int)response.StatusCode;
            // The whole response body is read and stored on the delivery, success or not.
            responseBody = await response.Content.ReadAsStringAsync(ct);
            success = response.IsSuccessStatusCode;
            if (!success)
            {
                error = $"HTTP {statusCode}";
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or InvalidOperationException)
        {
            error = ex.Message;
        }

        delivery.RecordAttempt(statusCode, responseBody, error);

        if (success)
        {
            delivery.MarkDelivered();
        }
        else if (allowRetry && delivery.Attempts <= webhook.MaxRetries)
        {
            // 1, 2, 4, 8 ... minutes after the failed attempt.
            var delay = TimeSpan.FromMinutes(Math.Pow(2, delivery.Attempts - 1));
            delivery.ScheduleRetry(DateTime.UtcNow.Add(delay));
        }
        else
        {
            delivery.MarkFailed(error ?? "Delivery failed.");
        }

        // One save per attempt stores the outcome together with the attempt's details.
        await _dbContext.SaveChangesAsync(ct);

        _logger.LogInformation(
            "Webhook delivery {DeliveryId} to webhook {WebhookId}: {Status} (HTTP {StatusCode}, attempt {Attempt})",
            delivery.Id, webhook.Id, delivery.Status, statusCode, delivery.Attempts);
    }

    /// <summary>
    /// HMAC-SHA256 over "{timestamp}.{body}", hex, so a receiver can check both the body and its age.
    /// </summary>
    internal static string Sign(string secret, string timestamp, string body)
    {
        // The secret's UTF-8 bytes are the HMAC key; a receiver must use the same encoding.
        using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(secret));
        var hash = hmac.ComputeHash(Encoding.UTF8.GetBytes($"{timestamp}.{body}"));
        // 32 hash bytes give 64 lowercase hex characters, sent after the "sha256=" prefix.
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    /// <summary>
    /// Slack and Teams webhooks get the provider's card; any other receiver gets the plain
    /// envelope with the event's own fields under "data".
    /// </summary>
    private static string BuildPayload(WebhookProvider? provider, string eventType, LifecycleEvent evt, string baseUrl)
    {
        // Any provider value goes to the template builder; only a null provider gets the envelope
        // below.
        if (provider is { } p)
        {
            return WebhookMessageTemplateBuilder.BuildPayloadJson(p, eventType, evt, baseUrl);
        }

        var envelope = new JsonObject
        {
            ["id"] = evt.EventId,
            ["type"] = eventType,
            ["occurredAt"] = evt.OccurredAt,
            ["organizationId"] = evt.OrganizationId,
            ["projectId"] = evt.ProjectId,
            ["data"] = JsonSerializer.SerializeToNode(evt, evt.GetType())
        };
        return envelope.ToJsonString();
    }

    private static string BuildTestPayload(Webhook webhook)
    {
        var text = $"Test delivery from Qualetro for webhook '{webhook.Name}'.";
        // Slack and Teams get a bare text message; any other receiver gets BuildPayload's envelope
        // shape with a fresh id and no projectId.
        JsonObject payload = webhook.Provider switch
        {
            WebhookProvider.Slack => new JsonObject { ["text"] = text },
            WebhookProvider.Teams => new JsonObject { ["text"] = text },
            _ => new JsonObject
            {
                ["id"] = Guid.NewGuid(),
                ["type"] = TestEventType,
                ["occurredAt"] = DateTime.UtcNow,
                ["organizationId"] = webhook.OrganizationId,
                ["data"] = new JsonObject
                {
                    ["webhookId"] = webhook.PublicId,
                    ["webhookName"] = webhook.Name,
                    ["message"] = text
                }
            }
        };
        return payload.ToJsonString();
    }
}
