using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Web;
using Hangfire;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Qualetro.Modules.Billing.Domain.Enums;
using Qualetro.Modules.Billing.Domain.Events;
using Qualetro.Modules.Documentation.Domain.Events;
using Qualetro.Modules.Monitoring.Domain.Events;
using Qualetro.Modules.Notifications.Application.Commands.ConfirmWaitlist;
using Qualetro.Modules.Notifications.Application.Commands.JoinWaitlist;
using Qualetro.Modules.Notifications.Application.Commands.SlackOAuth;
using Qualetro.Modules.Notifications.Infrastructure.Data;
using Qualetro.Shared.Events;
using Qualetro.Shared.Tenancy;
using Qualetro.Stubs.Slack;
using Xunit;

namespace Qualetro.Tests;

/// <summary>
/// Webhooks on a paid plan delivered to the test's target, the billing events' notifications, the
/// notifications' retention, and the Notifications requests that no tool sends (Slack OAuth against
/// the Slack stand-in, the waitlist through the e-mail stand-in), in the program hosted in the test.
/// </summary>
[Collection(ProgramHost.Collection)]
public class WebhookNotificationTests(ProgramHost host)
{
    [Fact]
    public async Task A_webhook_is_tested_at_the_target_signed_with_its_secret_and_managed_by_its_tools()
    {
        // Webhooks need a paid plan.
        host.PutOnPaidPlan(PlanTier.Pro);
        var hook = NewHook();
        // " , " holds only a separator and blanks, so no event type remains and the tool must
        // refuse.
        var (noEvents, isError) = await host.Call("create_webhook", new() { ["name"] = "None", ["url"] = TargetApi.Url + hook.Path, ["events"] = " , " });
        Assert.True(isError);
        Assert.Contains("At least one event type", noEvents.ToString());
        var created = await Ok("create_webhook", new() { ["name"] = "CI " + hook.Path, ["url"] = TargetApi.Url + hook.Path, ["events"] = "monitor.incident_opened" });
        var webhookId = created.GetProperty("id").GetString();
        var secret = created.GetProperty("secret").GetString()!;

        var tested = await Ok("test_webhook", new() { ["webhookId"] = webhookId });
        Assert.Equal(200, tested.GetProperty("httpStatusCode").GetInt32());
        Assert.True(IsSigned(hook.Received.Last(), secret));

        var regenerated = (await Ok("regenerate_webhook_secret", new() { ["webhookId"] = webhookId })).GetProperty("secret").GetString()!;
        await Ok("test_webhook", new() { ["webhookId"] = webhookId });
        Assert.True(IsSigned(hook.Received.Last(), regenerated));
        // After regeneration the old secret must no longer verify.
        Assert.False(IsSigned(hook.Received.Last(), secret));
        var deliveries = await Ok("list_webhook_deliveries", new() { ["webhookId"] = webhookId });
        // Both test sends count as deliveries.
        Assert.Equal(2, deliveries.GetProperty("totalCount").GetInt32());

        var updated = await Ok("update_webhook", new() { ["webhookId"] = webhookId, ["name"] = "Renamed " + hook.Path, ["url"] = TargetApi.Url + hook.Path, ["events"] = "monitor.incident_opened,monitor.recovered" });
        Assert.Equal(2, updated.GetProperty("events").GetArrayLength());
        await Ok("toggle_webhook", new() { ["webhookId"] = webhookId, ["enable"] = false });
        // A disabled webhook's test comes back with no HTTP status.
        var refused = await Ok("test_webhook", new() { ["webhookId"] = webhookId });
        Assert.Equal(JsonValueKind.Null, refused.GetProperty("httpStatusCode").ValueKind);
        // Still two, so the disabled test sent nothing to the target.
        Assert.Equal(2, hook.Received.Count);
        Assert.Contains((await Ok("list_webhooks")).GetProperty("items").EnumerateArray(), w => w.GetProperty("id").GetString() == webhookId);
        await Ok("delete_webhook", new() { ["webhookId"] = webhookId });
        Assert.DoesNotContain((await Ok("list_webhooks")).GetProperty("items").EnumerateArray(), w => w.GetProperty("id").GetString() == webhookId);
    }

    [Fact]
    public async Task An_event_delivery_that_the_target_refuses_is_retried_by_the_retry_job()
    {
        host.PutOnPaidPlan(PlanTier.Pro);
        var hook = NewHook(status: 500);
        var created = await Ok("create_webhook", new() { ["name"] = "Ops " + hook.Path, ["url"] = TargetApi.Url + hook.Path, ["events"] = "monitor.incident_opened" });
        var webhookId = created.GetProperty("id").GetString();
        await host.Publish(MonitoringLifecycleEvent.IncidentOpened(
            organizationId: host.OrganizationId, projectId: 0, actorUserId: 0, actorUserName: "System",
            monitorPublicId: Guid.NewGuid(), monitorName: "Checkout", cause: "HTTP 503", statusCode: 503,
            targetUrl: TargetApi.Url + "/checkout", httpMethod: "GET", consecutiveFailures: 3, projectName: null, environmentName: null));

        // The first attempt counts as 1 and is marked Retrying after the 500.
        var delivery = await Delivery(webhookId, d => d.GetProperty("attempts").GetInt32() == 1);
        Assert.Equal(500, delivery.GetProperty("httpStatusCode").GetInt32());
        Assert.Equal("Retrying", delivery.GetProperty("status").GetString(), ignoreCase: true);

        // The retry is due a minute later; bring it forward, let the target recover and run the job.
        hook.Status = 200;
        // Setting NextRetryAt in the past makes the delivery due now. The tenant filter is
        // suppressed because this scope runs outside any request.
        using (var scope = host.Services.CreateScope())
        using (TenantFilterSuppression.Suppress())
            await scope.ServiceProvider.GetRequiredService<NotificationsDbContext>().WebhookDeliveries
                .Where(d => d.PublicId == Guid.Parse(delivery.GetProperty("id").GetString()!))
                .ExecuteUpdateAsync(s => s.SetProperty(d => d.NextRetryAt, DateTime.UtcNow.AddMinutes(-1)));
        // Runs the recurring job by its id now instead of waiting for its schedule.
        host.Services.GetRequiredService<IRecurringJobManager>().Trigger("webhook-retry");
        delivery = await Delivery(webhookId, d => d.GetProperty("attempts").GetInt32() == 2);
        Assert.Equal("Delivered", delivery.GetProperty("status").GetString(), ignoreCase: true);
        Assert.True(IsSigned(hook.Received.Last(), created.GetProperty("secret").GetString()!));
        // The event type travels in its own header besides the signed body.
        Assert.Equal("monitor.incident_opened", hook.Received.Last().Headers["X-Qualetro-Event"]);
        await Ok("delete_webhook", new() { ["webhookId"] = webhookId });
    }

    [Fact]
    public async Task Billing_events_notify_the_owner_in_app_and_by_email_and_retention_drops_old_notifications()
    {
        var invoice = "in_" + Guid.NewGuid().ToString("N");
        var orgId = host.OrganizationId;
        await host.Publish(new SubscriptionPaymentFailedEvent { OrganizationId = orgId, StripeCustomerId = "cus_local", InvoiceId = invoice });
        await host.Publish(new TrialStartedEvent { OrganizationId = orgId, TrialTier = PlanTier.Pro, ExpiresAt = DateTime.UtcNow.AddDays(14) });
        await host.Publish(new TrialExpiringEvent { OrganizationId = orgId, DaysRemaining = 3, ExpiresAt = DateTime.UtcNow.AddDays(3) });
        await host.Publish(new TrialExpiredEvent { OrganizationId = orgId, TrialTier = PlanTier.Pro });
        await host.Publish(new TrialRecoveryReminderEvent { OrganizationId = orgId, DaysSinceExpiry = 3, TrialTier = PlanTier.Pro });
        await host.Publish(new GracePeriodReminderEvent { OrganizationId = orgId, DaysRemaining = 2, GracePeriodEndsAt = DateTime.UtcNow.AddDays(2) });
        await host.Publish(new GracePeriodExpiredEvent { OrganizationId = orgId, GracePeriodEndsAt = DateTime.UtcNow });
        await host.Publish(new SubscriptionCanceledEvent { OrganizationId = orgId, PreviousPlanTier = "Pro", StripeSubscriptionId = "sub_local" });
        await host.Publish(new InvoicePaidNotificationEvent { OrganizationId = orgId, InvoiceId = invoice, AmountPaid = 2900, Currency = "usd", CcEmails = [] });
        await host.Publish(new CustomDomainSuspendedEvent { OrganizationId = orgId, ProjectId = 0, DocumentationPublicId = Guid.NewGuid(), CustomDomain = "docs.example.com" });

        var types = (await Ok("list_notifications", new() { ["take"] = 100 })).GetProperty("items").EnumerateArray()
            .Select(n => n.GetProperty("type").GetString()).ToHashSet();
        // SubscriptionCanceledEvent is expected as billing.downgraded. The rest map one event to
        // one type.
        foreach (var type in new[] { "billing.payment_failed", "billing.trial_started", "billing.trial_expiring", "billing.trial_expired", "billing.trial_recovery",
                     "billing.grace_period_reminder", "billing.grace_period_expired", "billing.downgraded", "billing.invoice_paid", "portal.custom_domain_suspended" })
            Assert.True(types.Contains(type), $"{type} missing: {string.Join(", ", types)}\n{host.Log}");
        await Eventually(() => Azure.Communication.Email.EmailClient.Outbox.Any(m => m.Subject == "Action required: payment failed"), "the payment-failed e-mail");

        // Retention: a notification past 90 days goes, the others stay.
        using (var scope = host.Services.CreateScope())
        using (TenantFilterSuppression.Suppress())
            await scope.ServiceProvider.GetRequiredService<NotificationsDbContext>().Notifications
                .Where(n => n.OrganizationId == orgId && n.Type == "billing.trial_started")
                .ExecuteUpdateAsync(s => s.SetProperty(n => n.CreatedAt, DateTime.UtcNow.AddDays(-91)));
        host.Services.GetRequiredService<IRecurringJobManager>().Trigger("notifications-retention-daily");
        // 91 days is past the 90-day limit. The job runs in the background, so the result is
        // polled.
        await Eventually(async () => !(await Ok("list_notifications", new() { ["take"] = 100 })).ToString().Contains("billing.trial_started"), "the retention job");
        // Notifications inside the limit stay.
        Assert.Contains("billing.payment_failed", (await Ok("list_notifications", new() { ["take"] = 100 })).ToString());
    }

    [Fact]
    public async Task Slack_OAuth_connects_a_channel_through_the_Slack_stand_in_and_refuses_a_forged_state()
    {
        host.PutOnPaidPlan(PlanTier.Pro);
        var initiated = await host.Send(new InitiateSlackOAuthCommand(host.OrganizationId, host.UserId, "http://localhost:3000"));
        // The handler comes from the container and is shared, so disposing this client must not
        // dispose it.
        using var browser = new HttpClient(host.Services.GetRequiredService<LocalSlackOAuthHandler>(), disposeHandler: false);
        using var consent = await browser.GetAsync(initiated.AuthorizationUrl);
        var callback = HttpUtility.ParseQueryString(consent.Headers.Location!.Query);

        var completed = await host.Send(new CompleteSlackOAuthCommand(callback["code"], callback["state"]));
        Assert.StartsWith("http://localhost:3000/settings/messaging?slack=connected", completed.RedirectUrl);
        // The redirect carries the new webhook's id. Single fails if none or more than one listed
        // webhook matches.
        var webhook = (await Ok("list_webhooks")).GetProperty("items").EnumerateArray().Single(w => completed.RedirectUrl.Contains(w.GetProperty("id").GetString()!));
        Assert.StartsWith(LocalSlackOAuthHandler.ChannelName, webhook.GetProperty("name").GetString());

        // The code is spent, and a state that Qualetro did not sign is refused before any exchange.
        await Assert.ThrowsAnyAsync<Exception>(() => host.Send(new CompleteSlackOAuthCommand(callback["code"], callback["state"])));
        // An unsigned state must fail with SecurityException specifically.
        await Assert.ThrowsAsync<System.Security.SecurityException>(() => host.Send(new CompleteSlackOAuthCommand(callback["code"], "forged")));
        await Ok("delete_webhook", new() { ["webhookId"] = webhook.GetProperty("id").GetString() });
    }

    [Fact]
    public async Task Waitlist_join_mails_a_link_whose_token_confirms_the_entry()
    {
        // A unique address lets the shared Outbox be searched for this test's mail only.
        var email = $"waiting.{Guid.NewGuid():N}@example.com";
        Assert.True((await host.Send(new JoinWaitlistCommand(email, null, "127.0.0.1", "http://localhost:3000/"))).Accepted);
        Azure.Communication.Email.RecordedEmail? mail = null;
        // The lambda stores the match so the mail can be read after the wait.
        await Eventually(() => (mail = Azure.Communication.Email.EmailClient.Outbox.LastOrDefault(m => m.Recipients.Contains(email))) is not null, "the confirmation e-mail");
        var link = System.Text.RegularExpressions.Regex.Match(mail!.PlainText!, @"http://localhost:3000/api/public/waitlist/confirm\?token=(\S+)");
        Assert.True(link.Success, mail.PlainText);
        // The token is URL-escaped in the link.
        var token = Uri.UnescapeDataString(link.Groups[1].Value);

        Assert.True((await host.Send(new ConfirmWaitlistCommand(token))).Confirmed);
        Assert.True((await host.Send(new ConfirmWaitlistCommand(token))).Confirmed); // a second click stays confirmed
        Assert.False((await host.Send(new ConfirmWaitlistCommand("not-a-token"))).Confirmed);
    }

    // ── helpers ──────────────────────────────────────────────────────────────────

    private sealed class Hook(string path, int status)
    {
        /// <summary>
        /// Settable so a test can make the target refuse first and accept later.
        /// </summary>
        public string Path { get; } = path;
        public int Status { get; set; } = status;
        public List<TargetRequest> Received { get; } = [];
    }

    /// <summary>A fresh path on the target that answers <paramref name="status"/> and keeps what it received.</summary>
    private Hook NewHook(int status = 200)
    {
        var hook = new Hook("/hooks/" + Guid.NewGuid().ToString("N"), status);
        var previous = host.Target.Handle;
        host.Target.Handle = context =>
        {
            // Each hook wraps the handler that was there before it, so other paths, including
            // earlier tests' hooks, still get their answers. The match is exact, so a path with a
            // query string falls through.
            if (context.Request.Path != hook.Path) return previous(context);
            // Last throws if no recorded request has this path, so the target must record the
            // request before it calls Handle. The lock keeps concurrent requests from changing the
            // list while it is searched.
            lock (host.Target.Requests) hook.Received.Add(host.Target.Requests.Last(r => r.PathAndQuery == hook.Path));
            context.Response.StatusCode = hook.Status;
            return Task.CompletedTask;
        };
        return hook;
    }

    /// <summary>The receiver's check: X-Qualetro-Signature is the HMAC-SHA256 of "{timestamp}.{body}" with the secret.</summary>
    private static bool IsSigned(TargetRequest request, string secret)
    {
        // Lowercase hex with a "sha256=" prefix. For timestamp "123" and body "{}", the signed
        // text is "123.{}".
        var expected = "sha256=" + Convert.ToHexString(HMACSHA256.HashData(Encoding.UTF8.GetBytes(secret),
            Encoding.UTF8.GetBytes(request.Headers["X-Qualetro-Timestamp"] + "." + request.Body))).ToLowerInvariant();
        return request.Headers["X-Qualetro-Signature"] == expected;
    }

    private async Task<JsonElement> Delivery(string? webhookId, Func<JsonElement, bool> done)
    {
        JsonElement found = default;
        await Eventually(async () =>
        {
            var items = (await Ok("list_webhook_deliveries", new() { ["webhookId"] = webhookId })).GetProperty("items");
            found = items.EnumerateArray().FirstOrDefault(done);
            // FirstOrDefault on JsonElement gives default, whose ValueKind is Undefined, when no
            // delivery matches yet.
            return found.ValueKind != JsonValueKind.Undefined;
        }, "the delivery of " + webhookId);
        return found;
    }

    private Task Eventually(Func<bool> condition, string what) => Eventually(() => Task.FromResult(condition()), what);

    /// <summary>Waits up to 30 s for what the program's background jobs do.</summary>
    private async Task Eventually(Func<Task<bool>> condition, string what)
    {
        // 60 tries 500 ms apart make about 30 s, plus the time each condition takes.
        for (var i = 0; i < 60; i++)
        {
            if (await condition()) return;
            await Task.Delay(500);
        }
        Assert.Fail($"Timed out waiting for {what}\n{host.Log}");
    }

    private async Task<JsonElement> Ok(string tool, Dictionary<string, object?>? args = null)
    {
        var (json, isError) = await host.Call(tool, args);
        // On failure, shows the tool's answer and the host log.
        Assert.False(isError, $"{tool}: {json}\n{host.Log}");
        return json;
    }
}
