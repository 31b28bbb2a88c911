/*
 * Turns monitoring lifecycle events into Slack or Teams webhook payloads and returns them as a
 * JSON string. BuildPayloadJson picks a builder from the provider and the event-type string. A
 * dedicated template is used only when the event type is one of four known strings and the event
 * really is a MonitoringLifecycleEvent; any other case gets the text fallback. Each builder
 * combines the shared helpers (context line, cause text, duration, monitor URL) with
 * ProviderPayloadPrimitives block and card factories. Apart from the event, the only input is the
 * base URL.
 */
using System.Text.Json.Nodes;
using Qualetro.Modules.Monitoring.Domain.Events;
using Qualetro.Modules.Notifications.Domain.Enums;
using Qualetro.Shared.Events;

namespace Qualetro.Modules.Notifications.Infrastructure.Services.Templates;

/// <summary>
/// FIS-031 monitoring message templates. Converts the monitoring lifecycle events into provider-native
/// payloads (Block Kit for Slack, MessageCard/Adaptive Card for Teams) and serializes them to the
/// <c>payload_json</c> accepted by the POST /api/v1/notifications route. Pure: the only input outside the
/// event is the panel base URL used to build the "View monitor" action.
/// </summary>
public static class MonitoringMessageTemplateBuilder
{
    /// <summary>
    /// Builds the provider-native payload for one monitoring lifecycle event and serializes it to JSON.
    /// Schema drift, recovery, and incident events get rich templates; any other event gets a minimal
    /// fallback template.
    /// </summary>
    public static string BuildPayloadJson(WebhookProvider provider, string eventType, LifecycleEvent e, string baseUrl)
    {
        // Each branch below assigns the payload exactly once, so it is never unassigned when it
        // reaches SerializePayload.
        JsonObject payload;
        if (provider == WebhookProvider.Slack)
        {
            // The `when e is MonitoringLifecycleEvent` guard means a matching event type carried
            // by another LifecycleEvent subtype falls through to the fallback instead of failing
            // the cast.
            payload = eventType switch
            {
                "monitor.schema_drift_detected" when e is MonitoringLifecycleEvent m => BuildSchemaDriftSlackPayload(m, baseUrl),
                "monitor.recovered" when e is MonitoringLifecycleEvent m => BuildRecoveredSlackPayload(m, baseUrl),
                "monitor.incident_opened" when e is MonitoringLifecycleEvent m => BuildIncidentOpenedSlackPayload(m, baseUrl),
                "monitor.incident_resolved" when e is MonitoringLifecycleEvent m => BuildIncidentResolvedSlackPayload(m, baseUrl),
                _ => BuildFallbackSlackPayload(eventType, e)
            };
        }
        else if (provider == WebhookProvider.Teams)
        {
            // Same four cases as the Slack switch, so each event type has a rich template for both
            // providers.
            payload = eventType switch
            {
                "monitor.schema_drift_detected" when e is MonitoringLifecycleEvent m => BuildSchemaDriftTeamsPayload(m, baseUrl),
                "monitor.recovered" when e is MonitoringLifecycleEvent m => BuildRecoveredTeamsPayload(m, baseUrl),
                "monitor.incident_opened" when e is MonitoringLifecycleEvent m => BuildIncidentOpenedTeamsPayload(m, baseUrl),
                "monitor.incident_resolved" when e is MonitoringLifecycleEvent m => BuildIncidentResolvedTeamsPayload(m, baseUrl),
                _ => BuildFallbackTeamsPayload(eventType, e)
            };
        }
        else
        {
            // Any provider other than Slack or Teams gets the Teams-style text card, whatever the
            // event type.
            payload = BuildFallbackTeamsPayload(eventType, e);
        }

        // All branches share one serialization path, so the payload_json shape depends only on the
        // chosen builder.
        return SerializePayload(payload);
    }

    // -------------------------------------------------------------------------
    // Bounded-context payload builders (pure, exposed for unit tests)
    // -------------------------------------------------------------------------

    /// <summary>Builds a Slack schema-drift alert: severity counts, a bounded changed-field list and a link.</summary>
    public static JsonObject BuildSchemaDriftSlackPayload(MonitoringLifecycleEvent evt, string baseUrl)
    {
        // Throws ArgumentNullException at once rather than a null-reference error partway through
        // building the payload.
        ArgumentNullException.ThrowIfNull(evt);

        // A null or zero error count counts as no errors, so the bar is yellow; only
        // DriftErrorCount of 1 or more makes it red.
        var color = evt.DriftErrorCount is > 0 ? "#b91c1c" : "#eab308";

        var context = new JsonArray();
        // Null when the event has neither a project nor an environment name; in that case the
        // Project field is left out.
        var contextLine = BuildContextLine(evt);
        if (contextLine is not null)
        {
            context.Add(ProviderPayloadPrimitives.MarkdownField($"*Project*\n{ProviderPayloadPrimitives.Escape(contextLine)}"));
        }
        // A missing method is shown as GET and a missing target as "unknown", so the Route field
        // is always present.
        context.Add(ProviderPayloadPrimitives.MarkdownField(
            $"*Route*\n`{evt.HttpMethod ?? "GET"}` `{ProviderPayloadPrimitives.Escape(evt.TargetUrl ?? "unknown")}`"));
        // Null counts show as 0, for example "0 errors, 2 warnings".
        context.Add(ProviderPayloadPrimitives.MarkdownField($"*Severity*\n{evt.DriftErrorCount ?? 0} errors, {evt.DriftWarningCount ?? 0} warnings"));

        var blocks = new JsonArray();
        blocks.Add(ProviderPayloadPrimitives.Header($":warning: Contract drift detected: {evt.MonitorName}"));
        blocks.Add(ProviderPayloadPrimitives.FieldSection(context));

        // An empty or null item list skips the whole Changes section, including the "more" line.
        if (evt.DriftItems is { Count: > 0 })
        {
            // Each item becomes one bullet. With an expected and an actual value it reads
            // "(expected: a, received: b)". With only an expected value it reads "(expected: a)".
            // With no expected value the actual value is not shown at all.
            var lines = string.Join('\n', evt.DriftItems.Select(i =>
                $"• *{i.Severity}* `{ProviderPayloadPrimitives.Escape(i.Path)}` — {ProviderPayloadPrimitives.Escape(i.ChangeType)}"
                + (i.ExpectedValue is not null ? $" (expected: {ProviderPayloadPrimitives.Escape(i.ExpectedValue)}" : string.Empty)
                + (i.ExpectedValue is not null && i.ActualValue is not null
                    ? $", received: {ProviderPayloadPrimitives.Escape(i.ActualValue)})"
                    : i.ExpectedValue is not null ? ")" : string.Empty)));
            // DriftCount is the full total, and DriftItems may hold only part of it. For example,
            // 12 total with 5 listed gives hidden 7. A null DriftCount gives a negative value, so
            // no line is added.
            var hidden = (evt.DriftCount ?? 0) - evt.DriftItems.Count;
            if (hidden > 0)
            {
                // Singular for exactly one hidden change, for example "+1 more change", otherwise
                // "+7 more changes".
                lines += $"\n_+{hidden} more change{(hidden == 1 ? "" : "s")}_";
            }
            blocks.Add(ProviderPayloadPrimitives.TextSection($"*Changes*\n{lines}"));
        }

        // The link action is always the last block, after the optional Changes section.
        blocks.Add(ProviderPayloadPrimitives.LinkAction("View monitor", BuildMonitorUrl(baseUrl, evt)));
        return ProviderPayloadPrimitives.SlackAttachment(color, blocks);
    }

    /// <summary>Builds a Teams schema-drift alert: severity facts and a bounded changed-field list.</summary>
    public static JsonObject BuildSchemaDriftTeamsPayload(MonitoringLifecycleEvent evt, string baseUrl)
    {
        ArgumentNullException.ThrowIfNull(evt);

        // Teams facts take the raw text here; unlike the Slack builder, none of these values go
        // through Escape.
        var facts = new JsonArray();
        var contextLine = BuildContextLine(evt);
        if (contextLine is not null)
        {
            facts.Add(ProviderPayloadPrimitives.Fact("Project", contextLine));
        }
        facts.Add(ProviderPayloadPrimitives.Fact("Route", $"{evt.HttpMethod ?? "GET"} {evt.TargetUrl ?? "unknown"}"));
        facts.Add(ProviderPayloadPrimitives.Fact("Severity", $"{evt.DriftErrorCount ?? 0} errors, {evt.DriftWarningCount ?? 0} warnings"));

        // Unlike Slack, a non-null but empty list still reaches the hidden count. For example, 0
        // items with DriftCount 3 adds "More: +3 additional changes".
        if (evt.DriftItems is not null)
        {
            foreach (var item in evt.DriftItems)
            {
                // Builds the same expected/received suffix as the Slack bullet, but without
                // severity or markup; the field path becomes the fact title.
                var value = item.ChangeType
                    + (item.ExpectedValue is not null ? $" (expected: {item.ExpectedValue}" : string.Empty)
                    + (item.ExpectedValue is not null && item.ActualValue is not null
                        ? $", received: {item.ActualValue})"
                        : item.ExpectedValue is not null ? ")" : string.Empty);
                facts.Add(ProviderPayloadPrimitives.Fact(item.Path, value));
            }
            var hidden = (evt.DriftCount ?? 0) - evt.DriftItems.Count;
            if (hidden > 0)
            {
                facts.Add(ProviderPayloadPrimitives.Fact("More", $"+{hidden} additional change{(hidden == 1 ? "" : "s")}"));
            }
        }

        var items = new JsonArray();
        // The title is passed null as its second argument, where the incident-opened card passes
        // "Attention".
        items.Add(ProviderPayloadPrimitives.CardTitle($"Contract drift detected: {evt.MonitorName}", null));
        items.Add(ProviderPayloadPrimitives.FactSet(facts));
        // The View monitor title and URL go to AdaptiveCard, which adds the action to the card.
        return ProviderPayloadPrimitives.AdaptiveCard(items, "View monitor", BuildMonitorUrl(baseUrl, evt));
    }

    /// <summary>Builds a Slack recovered notice: brief and calm, no action block.</summary>
    public static JsonObject BuildRecoveredSlackPayload(MonitoringLifecycleEvent evt, string baseUrl)
    {
        ArgumentNullException.ThrowIfNull(evt);

        // Uses Slack's <url|label> link syntax inline, so no separate action block is needed. The
        // monitor name and context are escaped; the URL is not.
        var text = $":white_check_mark: Monitor recovered: *{ProviderPayloadPrimitives.Escape(evt.MonitorName)}*"
            + (BuildContextLine(evt) is { } context ? $" ({ProviderPayloadPrimitives.Escape(context)})" : string.Empty)
            + $" — <{BuildMonitorUrl(baseUrl, evt)}|View monitor>";

        return ProviderPayloadPrimitives.SlackAttachment("#16a34a", new JsonArray { ProviderPayloadPrimitives.TextSection(text) });
    }

    /// <summary>Builds a Teams recovered notice: brief and calm, with a View monitor action.</summary>
    public static JsonObject BuildRecoveredTeamsPayload(MonitoringLifecycleEvent evt, string baseUrl)
    {
        ArgumentNullException.ThrowIfNull(evt);

        var items = new JsonArray();
        // The heading TextBlock is built inline with wrap enabled so long monitor names are not
        // cut off.
        items.Add(new JsonObject { ["type"] = "TextBlock", ["weight"] = "Bolder", ["text"] = $"Monitor recovered: {evt.MonitorName}", ["wrap"] = true });

        // The FactSet is added only when there is a project or environment, so a card with neither
        // is just the heading plus the action.
        if (BuildContextLine(evt) is { } context)
        {
            items.Add(ProviderPayloadPrimitives.FactSet(new JsonArray { ProviderPayloadPrimitives.Fact("Project", context) }));
        }

        return ProviderPayloadPrimitives.AdaptiveCard(items, "View monitor", BuildMonitorUrl(baseUrl, evt));
    }

    /// <summary>Builds a Slack incident-opened alert: bounded cause, no stack/body/PII, with a view link.</summary>
    public static JsonObject BuildIncidentOpenedSlackPayload(MonitoringLifecycleEvent evt, string baseUrl)
    {
        ArgumentNullException.ThrowIfNull(evt);

        var context = new JsonArray();
        if (BuildContextLine(evt) is { } projectContext)
        {
            context.Add(ProviderPayloadPrimitives.MarkdownField($"*Project*\n{ProviderPayloadPrimitives.Escape(projectContext)}"));
        }
        // Unlike the drift template, the Route field is omitted entirely when TargetUrl is null
        // instead of showing "unknown".
        if (evt.TargetUrl is not null)
        {
            context.Add(ProviderPayloadPrimitives.MarkdownField(
                $"*Route*\n`{evt.HttpMethod ?? "GET"}` `{ProviderPayloadPrimitives.Escape(evt.TargetUrl)}`"));
        }
        // The Cause field is always present; BuildCauseText falls back to "Check failed" when no
        // cause is recorded.
        context.Add(ProviderPayloadPrimitives.MarkdownField($"*Cause*\n{ProviderPayloadPrimitives.Escape(BuildCauseText(evt))}"));
        // A null or zero count leaves the field out; 1 gives "1 consecutive check", 4 gives "4
        // consecutive checks".
        if (evt.ConsecutiveFailures is > 0)
        {
            var checks = evt.ConsecutiveFailures.Value;
            context.Add(ProviderPayloadPrimitives.MarkdownField(
                $"*Failed checks*\n{checks} consecutive check{(checks == 1 ? "" : "s")}"));
        }

        var blocks = new JsonArray();
        blocks.Add(ProviderPayloadPrimitives.Header($":rotating_light: Incident: {evt.MonitorName}"));
        blocks.Add(ProviderPayloadPrimitives.FieldSection(context));
        blocks.Add(ProviderPayloadPrimitives.LinkAction("View monitor", BuildMonitorUrl(baseUrl, evt)));

        // The incident uses the same red as a drift alert with errors; the recovered and resolved
        // notices use green.
        return ProviderPayloadPrimitives.SlackAttachment("#b91c1c", blocks);
    }

    /// <summary>Builds a Teams incident-opened alert card: bounded cause facts and a View monitor action.</summary>
    public static JsonObject BuildIncidentOpenedTeamsPayload(MonitoringLifecycleEvent evt, string baseUrl)
    {
        ArgumentNullException.ThrowIfNull(evt);

        var facts = new JsonArray();
        if (BuildContextLine(evt) is { } projectContext)
        {
            facts.Add(ProviderPayloadPrimitives.Fact("Project", projectContext));
        }
        if (evt.TargetUrl is not null)
        {
            facts.Add(ProviderPayloadPrimitives.Fact("Route", $"{evt.HttpMethod ?? "GET"} {evt.TargetUrl}"));
        }
        // Cause text goes into the fact unescaped, matching the other Teams facts.
        facts.Add(ProviderPayloadPrimitives.Fact("Cause", BuildCauseText(evt)));
        if (evt.ConsecutiveFailures is > 0)
        {
            var checks = evt.ConsecutiveFailures.Value;
            facts.Add(ProviderPayloadPrimitives.Fact("Failed checks", $"{checks} consecutive check{(checks == 1 ? "" : "s")}"));
        }

        var items = new JsonArray();
        // "Attention" is the second CardTitle argument here, where the drift and recovered cards
        // pass nothing.
        items.Add(ProviderPayloadPrimitives.CardTitle($"Incident: {evt.MonitorName}", "Attention"));
        items.Add(ProviderPayloadPrimitives.FactSet(facts));

        return ProviderPayloadPrimitives.AdaptiveCard(items, "View monitor", BuildMonitorUrl(baseUrl, evt));
    }

    /// <summary>Builds a Slack incident-resolved notice with downtime and a view link.</summary>
    public static JsonObject BuildIncidentResolvedSlackPayload(MonitoringLifecycleEvent evt, string baseUrl)
    {
        ArgumentNullException.ThrowIfNull(evt);

        var text = $":white_check_mark: Incident resolved: *{ProviderPayloadPrimitives.Escape(evt.MonitorName)}*"
            + (BuildContextLine(evt) is { } context ? $" ({ProviderPayloadPrimitives.Escape(context)})" : string.Empty)
            + (FormatDuration(evt.IncidentDurationSeconds) is { } duration ? $" — down for {duration}" : string.Empty)
            + $" · <{BuildMonitorUrl(baseUrl, evt)}|View monitor>";

        return ProviderPayloadPrimitives.SlackAttachment("#16a34a", new JsonArray { ProviderPayloadPrimitives.TextSection(text) });
    }

    /// <summary>Builds a Teams incident-resolved notice card with downtime.</summary>
    public static JsonObject BuildIncidentResolvedTeamsPayload(MonitoringLifecycleEvent evt, string baseUrl)
    {
        ArgumentNullException.ThrowIfNull(evt);

        var items = new JsonArray();
        // Built inline rather than through CardTitle so it can carry the "Good" color alongside
        // the bold weight.
        items.Add(new JsonObject
        {
            ["type"] = "TextBlock",
            ["weight"] = "Bolder",
            ["color"] = "Good",
            ["text"] = $"Incident resolved: {evt.MonitorName}",
            ["wrap"] = true
        });

        var facts = new JsonArray();
        if (BuildContextLine(evt) is { } context)
        {
            facts.Add(ProviderPayloadPrimitives.Fact("Project", context));
        }
        if (FormatDuration(evt.IncidentDurationSeconds) is { } duration)
        {
            facts.Add(ProviderPayloadPrimitives.Fact("Downtime", duration));
        }
        // Skips an empty FactSet when there is neither a context line nor a usable duration.
        if (facts.Count > 0)
        {
            items.Add(ProviderPayloadPrimitives.FactSet(facts));
        }

        return ProviderPayloadPrimitives.AdaptiveCard(items, "View monitor", BuildMonitorUrl(baseUrl, evt));
    }

    /// <summary>Minimal Slack template for a monitoring event with no dedicated card (text fallback).</summary>
    public static JsonObject BuildFallbackSlackPayload(string eventType, LifecycleEvent e) =>
        new() { ["text"] = FallbackText(eventType, e) };

    /// <summary>Minimal Teams template for a monitoring event with no dedicated card (text fallback).</summary>
    public static JsonObject BuildFallbackTeamsPayload(string eventType, LifecycleEvent e) =>
        ProviderPayloadPrimitives.AdaptiveCard(new JsonArray
        {
            new JsonObject { ["type"] = "TextBlock", ["text"] = FallbackText(eventType, e), ["wrap"] = true }
        }, null, null);

    /// <summary>Serializes the provider payload to the <c>payload_json</c> accepted by POST /api/v1/notifications.</summary>
    public static string SerializePayload(JsonObject payload) => ProviderPayloadPrimitives.Serialize(payload);

    /// <summary>
    /// A plain LifecycleEvent has no monitor name, so the text is just the event type, for example
    /// "Qualetro event monitor.paused".
    /// </summary>
    private static string FallbackText(string eventType, LifecycleEvent e) =>
        e is MonitoringLifecycleEvent m ? $"Qualetro event {eventType}: {m.MonitorName}" : $"Qualetro event {eventType}";

    // -------------------------------------------------------------------------
    // Shared bounded-context helpers
    // -------------------------------------------------------------------------

    private static string BuildMonitorUrl(string baseUrl, MonitoringLifecycleEvent evt) =>
        ProviderPayloadPrimitives.Url(baseUrl, $"monitoring/monitors/{evt.MonitorPublicId}");

    /// <summary>
    /// The tuple patterns are checked in order. Both names give "Shop · prod", only one gives that
    /// name alone, and neither gives null, which callers use to leave out the Project field.
    /// </summary>
    private static string? BuildContextLine(MonitoringLifecycleEvent evt) =>
        (evt.ProjectName, evt.EnvironmentName) switch
        {
            ({ } project, { } env) => $"{project} · {env}",
            ({ } project, _) => project,
            (_, { } env) => env,
            _ => null
        };

    /// <summary>Outcome-safe cause: never a stack trace, exception, or response body — only status code + class.</summary>
    private static string BuildCauseText(MonitoringLifecycleEvent evt)
    {
        // Null, empty or whitespace-only causes become "Check failed".
        var cause = string.IsNullOrWhiteSpace(evt.IncidentCause) ? "Check failed" : evt.IncidentCause!;
        // With a status code the cause is prefixed, for example 503 and "Timeout" give "HTTP 503 —
        // Timeout"; without one the cause stands alone.
        return evt.StatusCode is { } statusCode ? $"HTTP {statusCode} — {cause}" : cause;
    }

    private static string? FormatDuration(long? seconds)
    {
        // An unknown or negative duration yields null, so the callers leave out the downtime text
        // or fact.
        if (seconds is null || seconds.Value < 0)
        {
            return null;
        }

        var total = seconds.Value;
        // Under a minute the value is shown in seconds only; 0 gives "0s" and 45 gives "45s".
        if (total < 60)
        {
            return $"{total}s";
        }

        // Drops the smaller unit when it is zero, so 3600 gives "1h" rather than "1h 0m".
        static string Compose(long major, string majorUnit, long minor, string minorUnit) =>
            minor > 0 ? $"{major}{majorUnit} {minor}{minorUnit}" : $"{major}{majorUnit}";

        // Shows the two largest units and truncates the rest. For example, 125 gives "2m 5s", 3725
        // gives "1h 2m" (3725 % 3600 = 125, /60 = 2), and 90061 gives "1d 1h" (90061 % 86400 =
        // 3661, /3600 = 1), dropping its minutes and seconds.
        return total < 3600
            ? Compose(total / 60, "m", total % 60, "s")
            : total < 86_400
                ? Compose(total / 3600, "h", total % 3600 / 60, "m")
                : Compose(total / 86_400, "d", total % 86_400 / 3600, "h");
    }
}
