/*
 * Turns a security lifecycle event into chat payloads, with a Slack builder and a Teams builder
 * for scan completion and another pair for single findings. Each public builder rejects a null
 * event and gathers fields or facts from the event. It then adds a header or title worded by scan
 * status or by the reopened flag, picks a colour from status, counts or severity, and wraps the
 * result through ProviderPayloadPrimitives. No state is kept between calls, and SerializePayload
 * is the separate final step that turns a returned tree into compact JSON.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Qualetro.Modules.Security.Domain.Enums;
using Qualetro.Modules.Security.Domain.Events;

namespace Qualetro.Modules.Notifications.Infrastructure.Services.Templates;

/// <summary>
/// Builds Slack Block Kit and Teams Adaptive Card payloads for the security
/// lifecycle events the notifications module dispatches: scan completion and
/// new or reopened findings. Builders are pure JsonNode factories, serialized
/// at a separate step.
///
/// Slack markdown fields (project names, paths, scan profile names, finding titles)
/// flow through <see cref="ProviderPayloadPrimitives.Escape"/> before composition.
/// Severity rankings descend Critical -> High -> Medium -> Low.
/// </summary>
public static class SecurityNotificationTemplateBuilder
{
    /// <summary>
    /// Blocks are added in this order: the header, one field section with the project (if any) and
    /// the four severity counts, then either the top-findings list or a no-findings line, then the
    /// run link button.
    /// </summary>
    public static JsonObject BuildScanCompletedSlackPayload(SecurityLifecycleEvent evt, string baseUrl)
    {
        ArgumentNullException.ThrowIfNull(evt);

        var blocks = new JsonArray
        {
            ProviderPayloadPrimitives.Header(BuildScanHeaderText(evt)),
        };

        var fields = new JsonArray();
        if (evt.ProjectName is not null)
        {
            fields.Add(ProviderPayloadPrimitives.MarkdownField($"*Project*\n{ProviderPayloadPrimitives.Escape(evt.ProjectName)}"));
        }
        fields.Add(ProviderPayloadPrimitives.MarkdownField($"*Critical*\n{evt.CriticalCount}"));
        fields.Add(ProviderPayloadPrimitives.MarkdownField($"*High*\n{evt.HighCount}"));
        fields.Add(ProviderPayloadPrimitives.MarkdownField($"*Medium*\n{evt.MediumCount}"));
        fields.Add(ProviderPayloadPrimitives.MarkdownField($"*Low*\n{evt.LowCount}"));

        blocks.Add(ProviderPayloadPrimitives.FieldSection(fields));

        if (evt.TopFindings.Count > 0)
        {
            // Each finding line shows a bullet, the severity in bold, the method and path in code
            // spans with "?" for null, the escaped title, and the scanner id in italics.
            var findingsList = string.Join(
                '\n',
                evt.TopFindings.Select(f => $"• *{f.Severity}* `{f.Method ?? "?"}` `{f.Path ?? "?"}` — {EscapeTitle(f.Title)} _({f.ScannerId})_"));
            // The tail line reports findings that NotableFindingCount includes but the list does
            // not show. With 12 notable and 5 listed it reads "+7 more findings", and with exactly
            // one left over the plural s is dropped.
            if (CountRemainingFindings(evt) is { } remaining && remaining > 0)
            {
                findingsList += $"\n_+{remaining} more finding{(remaining == 1 ? "" : "s")}_";
            }

            blocks.Add(ProviderPayloadPrimitives.TextSection("*Top findings*\n" + findingsList));
        }
        else
        {
            blocks.Add(ProviderPayloadPrimitives.TextSection("No new findings produced by this run. :white_check_mark:"));
        }

        blocks.Add(ProviderPayloadPrimitives.LinkAction("View scan run", BuildRunUrl(baseUrl, evt)));

        // The attachment colour comes from the run status first, then from the highest severity
        // with a non-zero count.
        return ProviderPayloadPrimitives.SlackAttachment(SelectScanColor(evt), blocks);
    }

    /// <summary>
    /// The Teams version puts everything into one FactSet: the project if present, one summary fact
    /// for the counts, one fact per top finding keyed by severity and path, and an optional
    /// remainder fact.
    /// </summary>
    public static JsonObject BuildScanCompletedTeamsPayload(SecurityLifecycleEvent evt, string baseUrl)
    {
        ArgumentNullException.ThrowIfNull(evt);

        var facts = new JsonArray();
        if (evt.ProjectName is not null)
        {
            facts.Add(ProviderPayloadPrimitives.Fact("Project", evt.ProjectName));
        }
        facts.Add(ProviderPayloadPrimitives.Fact("Findings", $"{evt.CriticalCount} critical, {evt.HighCount} high, {evt.MediumCount} medium, {evt.LowCount} low"));

        foreach (var f in evt.TopFindings)
        {
            // String concatenation turns a null title or scanner id into an empty string rather
            // than throwing.
            facts.Add(ProviderPayloadPrimitives.Fact($"{f.Severity} — {f.Path ?? "?"}", f.Title + " (" + f.ScannerId + ")"));
        }

        if (CountRemainingFindings(evt) is { } remaining && remaining > 0)
        {
            facts.Add(ProviderPayloadPrimitives.Fact("More", $"+{remaining} additional finding{(remaining == 1 ? "" : "s")}"));
        }

        var body = new JsonArray
        {
            ProviderPayloadPrimitives.CardTitle(BuildScanTitleText(evt), SelectScanCardColor(evt)),
            ProviderPayloadPrimitives.FactSet(facts),
        };

        return ProviderPayloadPrimitives.AdaptiveCard(body, "View scan run", BuildRunUrl(baseUrl, evt));
    }

    /// <summary>
    /// Finding payloads carry no counts. The fields are the project and path when present plus the
    /// scan profile, and the colour follows this one finding's severity.
    /// </summary>
    public static JsonObject BuildFindingSlackPayload(SecurityLifecycleEvent evt, string baseUrl, bool isReopened)
    {
        ArgumentNullException.ThrowIfNull(evt);

        var fields = new JsonArray();
        if (evt.ProjectName is not null)
        {
            fields.Add(ProviderPayloadPrimitives.MarkdownField($"*Project*\n{ProviderPayloadPrimitives.Escape(evt.ProjectName)}"));
        }

        if (evt.FindingPath is not null)
        {
            // The path is escaped and then wrapped in a code span so it shows in monospace.
            fields.Add(ProviderPayloadPrimitives.MarkdownField($"*Path*\n`{ProviderPayloadPrimitives.Escape(evt.FindingPath)}`"));
        }

        fields.Add(ProviderPayloadPrimitives.MarkdownField($"*Scan profile*\n{ProviderPayloadPrimitives.Escape(evt.ScanProfileName)}"));

        var blocks = new JsonArray
        {
            ProviderPayloadPrimitives.Header(BuildFindingHeaderText(evt, isReopened)),
            ProviderPayloadPrimitives.FieldSection(fields),
            ProviderPayloadPrimitives.LinkAction("View finding", BuildFindingUrl(baseUrl, evt)),
        };

        return ProviderPayloadPrimitives.SlackAttachment(SelectSeverityColor(evt.FindingSeverity), blocks);
    }

    /// <summary>
    /// Mirrors the Slack finding payload as a FactSet with a title coloured by severity. Fact
    /// values are passed without the Escape step.
    /// </summary>
    public static JsonObject BuildFindingTeamsPayload(SecurityLifecycleEvent evt, string baseUrl, bool isReopened)
    {
        ArgumentNullException.ThrowIfNull(evt);

        var facts = new JsonArray();
        if (evt.ProjectName is not null)
        {
            facts.Add(ProviderPayloadPrimitives.Fact("Project", evt.ProjectName));
        }

        if (evt.FindingPath is not null)
        {
            facts.Add(ProviderPayloadPrimitives.Fact("Path", evt.FindingPath));
        }

        facts.Add(ProviderPayloadPrimitives.Fact("Scan profile", evt.ScanProfileName));

        var body = new JsonArray
        {
            ProviderPayloadPrimitives.CardTitle(BuildFindingTitleText(evt, isReopened), SelectSeverityCardColor(evt.FindingSeverity)),
            ProviderPayloadPrimitives.FactSet(facts),
        };

        return ProviderPayloadPrimitives.AdaptiveCard(body, "View finding", BuildFindingUrl(baseUrl, evt));
    }

    public static string SerializePayload(JsonObject payload) => ProviderPayloadPrimitives.Serialize(payload);

    // ---- header/title text composition ----

    private static string BuildScanHeaderText(SecurityLifecycleEvent evt) => evt.ScanRunStatus switch
    {
        ScanStatus.Completed => $":shield: Security scan finished: {evt.ScanProfileName}",
        ScanStatus.Failed => $":x: Security scan failed: {evt.ScanProfileName}",
        ScanStatus.Cancelled => $":pause_button: Security scan cancelled: {evt.ScanProfileName}",
        _ => $":shield: Security scan update: {evt.ScanProfileName}",
    };

    /// <summary>
    /// Uses the same status mapping as the Slack header, without emoji shortcodes. Any other
    /// ScanStatus value falls to the generic update wording.
    /// </summary>
    private static string BuildScanTitleText(SecurityLifecycleEvent evt) => evt.ScanRunStatus switch
    {
        ScanStatus.Completed => $"Security scan finished: {evt.ScanProfileName}",
        ScanStatus.Failed => $"Security scan failed: {evt.ScanProfileName}",
        ScanStatus.Cancelled => $"Security scan cancelled: {evt.ScanProfileName}",
        _ => $"Security scan update: {evt.ScanProfileName}",
    };

    /// <summary>
    /// A reopened finding leaves the severity out of the header, while a new one includes it, for
    /// example "New High finding: title".
    /// </summary>
    private static string BuildFindingHeaderText(SecurityLifecycleEvent evt, bool isReopened)
    {
        if (isReopened)
        {
            return $":arrows_counterclockwise: Security finding reopened: {evt.FindingTitle}";
        }

        return $":rotating_light: New {evt.FindingSeverity} finding: {evt.FindingTitle}";
    }

    /// <summary>
    /// Plain-text counterpart of the Slack finding header, used as the Teams card title.
    /// </summary>
    private static string BuildFindingTitleText(SecurityLifecycleEvent evt, bool isReopened)
    {
        if (isReopened)
        {
            return $"Security finding reopened: {evt.FindingTitle}";
        }

        return $"New {evt.FindingSeverity} finding: {evt.FindingTitle}";
    }

    // ---- helpers ----

    private static int? CountRemainingFindings(SecurityLifecycleEvent evt)
    {
        // The remainder is the notable count minus the listed count, with a missing notable count
        // treated as zero. A zero or negative result becomes null, so null notable with 3 listed
        // gives -3 and then null, and no tail line is shown.
        var responseCount = (evt.NotableFindingCount ?? 0) - evt.TopFindings.Count;
        return responseCount > 0 ? responseCount : null;
    }

    /// <summary>
    /// Run state outranks the counts. Otherwise the highest severity with a non-zero count picks
    /// the colour: 0 critical, 2 high and 9 medium give OrangeHigh, and all-zero counts give
    /// GreenOk.
    /// </summary>
    private static string SelectScanColor(SecurityLifecycleEvent evt)
    {
        // Terminal failed/cancelled runs are orange - the run state itself draws operator attention regardless of findings.
        if (evt.ScanRunStatus is ScanStatus.Failed or ScanStatus.Cancelled)
        {
            return ProviderPayloadPrimitives.OrangeHigh;
        }

        if (evt.CriticalCount > 0)
        {
            return ProviderPayloadPrimitives.RedError;
        }

        if (evt.HighCount > 0)
        {
            return ProviderPayloadPrimitives.OrangeHigh;
        }

        if (evt.MediumCount > 0)
        {
            return ProviderPayloadPrimitives.YellowWarning;
        }

        return ProviderPayloadPrimitives.GreenOk;
    }

    /// <summary>
    /// Teams named colours have fewer levels, so critical and high both map to Attention. Failed or
    /// cancelled runs share Warning with medium-only results.
    /// </summary>
    private static string SelectScanCardColor(SecurityLifecycleEvent evt)
    {
        if (evt.ScanRunStatus is ScanStatus.Failed or ScanStatus.Cancelled)
        {
            return "Warning";
        }

        if (evt.CriticalCount > 0 || evt.HighCount > 0)
        {
            return "Attention";
        }

        if (evt.MediumCount > 0)
        {
            return "Warning";
        }

        return "Good";
    }

    /// <summary>
    /// Low, any other value and null all fall to GreenOk.
    /// </summary>
    private static string SelectSeverityColor(Severity? severity) => severity switch
    {
        Severity.Critical => ProviderPayloadPrimitives.RedError,
        Severity.High => ProviderPayloadPrimitives.OrangeHigh,
        Severity.Medium => ProviderPayloadPrimitives.YellowWarning,
        _ => ProviderPayloadPrimitives.GreenOk,
    };

    /// <summary>
    /// Critical and High share Attention, while Low, other values and null get Good.
    /// </summary>
    private static string SelectSeverityCardColor(Severity? severity) => severity switch
    {
        Severity.Critical => "Attention",
        Severity.High => "Attention",
        Severity.Medium => "Warning",
        _ => "Good",
    };

    /// <summary>
    /// The scan run link puts the id in a path segment, while the finding link passes it as a query
    /// parameter on the findings list.
    /// </summary>
    private static string BuildRunUrl(string baseUrl, SecurityLifecycleEvent evt)
        => ProviderPayloadPrimitives.Url(baseUrl, $"security/scan-runs/{evt.ScanRunPublicId}");

    private static string BuildFindingUrl(string baseUrl, SecurityLifecycleEvent evt)
        => ProviderPayloadPrimitives.Url(baseUrl, $"security/findings?finding={evt.FindingPublicId}");

    /// <summary>
    /// Used only for the top-findings list, where a missing title reads "(untitled)" instead of the
    /// "(empty)" placeholder Escape would give.
    /// </summary>
    private static string EscapeTitle(string value)
        => string.IsNullOrEmpty(value) ? "(untitled)" : ProviderPayloadPrimitives.Escape(value);
}
