/*
 * Builds Slack and Teams webhook payloads, as JsonObject trees, for two API spec events: published
 * and breaking changes detected. Each public method assembles a header or title, a field or fact
 * list that starts with the project when one is set, and a link to the spec. It then hands these
 * to ProviderPayloadPrimitives for the provider-specific wrapper. The Slack and Teams variants of
 * each event share the label, count text, list and URL helpers, so both providers show the same
 * facts.
 */
using System.Text.Json.Nodes;
using Qualetro.Modules.ApiDesign.Domain.Events;

namespace Qualetro.Modules.Notifications.Infrastructure.Services.Templates;

public static class SpecMessageTemplateBuilder
{
    /// <summary>
    /// Slack markdown is assembled here by hand, so user-supplied text goes through Escape. The
    /// Teams variants pass raw strings to Fact.
    /// </summary>
    public static JsonObject BuildPublishedSlackPayload(ApiDesignLifecycleEvent evt, string baseUrl)
    {
        ArgumentNullException.ThrowIfNull(evt);

        JsonArray blocks =
        [
            ProviderPayloadPrimitives.Header($":package: Spec published: {BuildSpecLabel(evt)}"),
            ProviderPayloadPrimitives.FieldSection(BuildSlackFields(
                evt,
                ProviderPayloadPrimitives.MarkdownField($"*Published by*\n{ProviderPayloadPrimitives.Escape(evt.ActorUserName)}"))),
            ProviderPayloadPrimitives.LinkAction("View spec", BuildSpecUrl(baseUrl, evt))
        ];

        return ProviderPayloadPrimitives.SlackAttachment("#16a34a", blocks);
    }

    public static JsonObject BuildPublishedTeamsPayload(ApiDesignLifecycleEvent evt, string baseUrl)
    {
        ArgumentNullException.ThrowIfNull(evt);

        JsonArray content =
        [
            ProviderPayloadPrimitives.CardTitle($"Spec published: {BuildSpecLabel(evt)}", "Good"),
            ProviderPayloadPrimitives.FactSet(BuildTeamsFacts(
                evt,
                ProviderPayloadPrimitives.Fact("Published by", evt.ActorUserName)))
        ];

        return ProviderPayloadPrimitives.AdaptiveCard(content, "View spec", BuildSpecUrl(baseUrl, evt));
    }

    public static JsonObject BuildBreakingChangeSlackPayload(ApiDesignLifecycleEvent evt, string baseUrl)
    {
        ArgumentNullException.ThrowIfNull(evt);

        // A missing count is shown as zero, so null renders as "0 breaking changes".
        var changes = evt.BreakingChangeCount ?? 0;

        JsonArray blocks =
        [
            ProviderPayloadPrimitives.Header($":warning: Breaking changes in {BuildSpecLabel(evt)}"),
            ProviderPayloadPrimitives.FieldSection(BuildSlackFields(
                evt,
                ProviderPayloadPrimitives.MarkdownField($"*Breaking changes*\n{BuildChangeCountText(changes)}"),
                ProviderPayloadPrimitives.MarkdownField($"*Detected by*\n{ProviderPayloadPrimitives.Escape(evt.ActorUserName)}"))),
            ProviderPayloadPrimitives.LinkAction("View spec", BuildSpecUrl(baseUrl, evt))
        ];

        return ProviderPayloadPrimitives.SlackAttachment("#b91c1c", blocks);
    }

    public static JsonObject BuildBreakingChangeTeamsPayload(ApiDesignLifecycleEvent evt, string baseUrl)
    {
        ArgumentNullException.ThrowIfNull(evt);

        var changes = evt.BreakingChangeCount ?? 0;

        JsonArray content =
        [
            ProviderPayloadPrimitives.CardTitle($"Breaking changes in {BuildSpecLabel(evt)}", "Attention"),
            ProviderPayloadPrimitives.FactSet(BuildTeamsFacts(
                evt,
                ProviderPayloadPrimitives.Fact("Breaking changes", BuildChangeCountText(changes)),
                ProviderPayloadPrimitives.Fact("Detected by", evt.ActorUserName)))
        ];

        return ProviderPayloadPrimitives.AdaptiveCard(content, "View spec", BuildSpecUrl(baseUrl, evt));
    }

    /// <summary>
    /// With SpecName Orders and VersionNumber 3 the label is "Orders v3". With no version it is
    /// just the spec name.
    /// </summary>
    private static string BuildSpecLabel(ApiDesignLifecycleEvent evt) =>
        evt.VersionNumber is { } version ? $"{evt.SpecName} v{version}" : evt.SpecName;

    /// <summary>
    /// Adds the plural suffix for every count except one: 1 gives "1 breaking change", while 0 and
    /// 2 give "0 breaking changes" and "2 breaking changes".
    /// </summary>
    private static string BuildChangeCountText(int count) =>
        $"{count} breaking change{(count == 1 ? "" : "s")}";

    /// <summary>
    /// The project field goes first only when ProjectName is non-null, followed by the caller's
    /// fields in their given order. An empty project string still produces a field, because only
    /// null is skipped.
    /// </summary>
    private static JsonArray BuildSlackFields(ApiDesignLifecycleEvent evt, params JsonNode[] rest)
    {
        JsonArray fields = new();
        if (evt.ProjectName is { } project)
        {
            fields.Add(ProviderPayloadPrimitives.MarkdownField($"*Project*\n{ProviderPayloadPrimitives.Escape(project)}"));
        }

        foreach (var field in rest)
        {
            fields.Add(field);
        }

        return fields;
    }

    /// <summary>
    /// Follows the same ordering rule as BuildSlackFields, but hands the project string to Fact
    /// without escaping.
    /// </summary>
    private static JsonArray BuildTeamsFacts(ApiDesignLifecycleEvent evt, params JsonNode[] rest)
    {
        JsonArray facts = new();
        if (evt.ProjectName is { } project)
        {
            facts.Add(ProviderPayloadPrimitives.Fact("Project", project));
        }

        foreach (var field in rest)
        {
            facts.Add(field);
        }

        return facts;
    }

    /// <summary>
    /// Uses the path from NotificationDeepLinks.ResolvePath when it is non-null. Otherwise it falls
    /// back to the catalog page keyed by SpecPublicId, and Url joins the chosen path with baseUrl.
    /// </summary>
    private static string BuildSpecUrl(string baseUrl, ApiDesignLifecycleEvent evt) =>
        ProviderPayloadPrimitives.Url(
            baseUrl,
            NotificationDeepLinks.ResolvePath(evt) ?? $"/api-catalog/specs/{evt.SpecPublicId}");
}
