/*
 * Turns a lifecycle event into the JSON body sent to a Slack or Teams webhook. One switch matches
 * the provider, the event type string and the event's runtime type together, then calls the
 * matching builder for test-run, security or spec events. Any other combination is handed to
 * MonitoringMessageTemplateBuilder.
 */
using System.Text.Json.Nodes;
using Qualetro.Modules.ApiDesign.Domain.Events;
using Qualetro.Modules.Notifications.Domain.Enums;
using Qualetro.Modules.Security.Domain.Events;
using Qualetro.Modules.Testing.Domain.Events;
using Qualetro.Shared.Events;

namespace Qualetro.Modules.Notifications.Infrastructure.Services.Templates;

public static class WebhookMessageTemplateBuilder
{
    /// <summary>
    /// eventType is compared against each constant by exact, case-sensitive string equality.
    /// </summary>
    public static string BuildPayloadJson(WebhookProvider provider, string eventType, LifecycleEvent e, string baseUrl)
    {
        // All three parts must match. A "spec.published" type carrying a TestRunLifecycleEvent, or
        // a provider other than Slack or Teams, yields null here rather than an error. The
        // new-finding and reopened-finding cases share one builder per provider and differ only in
        // isReopened.
        JsonObject? root = (provider, eventType, e) switch
        {
            (WebhookProvider.Slack, "test_run.failed", TestRunLifecycleEvent testEvt) =>
                TestRunMessageTemplateBuilder.BuildFailedSlackPayload(testEvt, baseUrl),
            (WebhookProvider.Teams, "test_run.failed", TestRunLifecycleEvent testEvt) =>
                TestRunMessageTemplateBuilder.BuildFailedTeamsPayload(testEvt, baseUrl),
            (WebhookProvider.Slack, "security.scan_completed", SecurityLifecycleEvent secEvt) =>
                SecurityNotificationTemplateBuilder.BuildScanCompletedSlackPayload(secEvt, baseUrl),
            (WebhookProvider.Teams, "security.scan_completed", SecurityLifecycleEvent secEvt) =>
                SecurityNotificationTemplateBuilder.BuildScanCompletedTeamsPayload(secEvt, baseUrl),
            (WebhookProvider.Slack, "security.finding_new", SecurityLifecycleEvent secEvt) =>
                SecurityNotificationTemplateBuilder.BuildFindingSlackPayload(secEvt, baseUrl, isReopened: false),
            (WebhookProvider.Teams, "security.finding_new", SecurityLifecycleEvent secEvt) =>
                SecurityNotificationTemplateBuilder.BuildFindingTeamsPayload(secEvt, baseUrl, isReopened: false),
            (WebhookProvider.Slack, "security.finding_reopened", SecurityLifecycleEvent secEvt) =>
                SecurityNotificationTemplateBuilder.BuildFindingSlackPayload(secEvt, baseUrl, isReopened: true),
            (WebhookProvider.Teams, "security.finding_reopened", SecurityLifecycleEvent secEvt) =>
                SecurityNotificationTemplateBuilder.BuildFindingTeamsPayload(secEvt, baseUrl, isReopened: true),
            (WebhookProvider.Slack, "spec.published", ApiDesignLifecycleEvent specEvt) =>
                SpecMessageTemplateBuilder.BuildPublishedSlackPayload(specEvt, baseUrl),
            (WebhookProvider.Teams, "spec.published", ApiDesignLifecycleEvent specEvt) =>
                SpecMessageTemplateBuilder.BuildPublishedTeamsPayload(specEvt, baseUrl),
            (WebhookProvider.Slack, "spec.breaking_change_detected", ApiDesignLifecycleEvent specEvt) =>
                SpecMessageTemplateBuilder.BuildBreakingChangeSlackPayload(specEvt, baseUrl),
            (WebhookProvider.Teams, "spec.breaking_change_detected", ApiDesignLifecycleEvent specEvt) =>
                SpecMessageTemplateBuilder.BuildBreakingChangeTeamsPayload(specEvt, baseUrl),
            _ => null
        };

        // The monitoring builder runs only when no case above matched, so its return value becomes
        // the result for every unlisted or mismatched combination.
        return root is not null
            ? ProviderPayloadPrimitives.Serialize(root)
            : MonitoringMessageTemplateBuilder.BuildPayloadJson(provider, eventType, e, baseUrl);
    }
}
