/*
 * Builds Slack and Teams payloads for a failed test run. Each has the suite name as its title, an
 * optional project, a failed-of-total result line, an optional duration, and a link to the run in
 * the test runner. Both variants use the same result, duration and URL helpers, so the two
 * providers list the same facts in the same order.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using Qualetro.Modules.Testing.Domain.Events;

namespace Qualetro.Modules.Notifications.Infrastructure.Services.Templates;

public static class TestRunMessageTemplateBuilder
{
    public static JsonObject BuildFailedSlackPayload(TestRunLifecycleEvent evt, string baseUrl)
    {
        ArgumentNullException.ThrowIfNull(evt);

        JsonArray fields = new();
        if (evt.ProjectName is { } project)
        {
            fields.Add(ProviderPayloadPrimitives.MarkdownField($"*Project*\n{ProviderPayloadPrimitives.Escape(project)}"));
        }

        fields.Add(ProviderPayloadPrimitives.MarkdownField($"*Result*\n{BuildResultText(evt)}"));

        // The duration is omitted when FormatDuration returns null, which happens for a missing or
        // negative value.
        if (FormatDuration(evt.DurationMs) is { } duration)
        {
            fields.Add(ProviderPayloadPrimitives.MarkdownField($"*Duration*\n{duration}"));
        }

        JsonArray blocks =
        [
            ProviderPayloadPrimitives.Header($":x: Tests failed: {evt.TestSuiteName}"),
            ProviderPayloadPrimitives.FieldSection(fields),
            ProviderPayloadPrimitives.LinkAction("View test run", BuildRunUrl(baseUrl, evt))
        ];

        return ProviderPayloadPrimitives.SlackAttachment("#b91c1c", blocks);
    }

    public static JsonObject BuildFailedTeamsPayload(TestRunLifecycleEvent evt, string baseUrl)
    {
        ArgumentNullException.ThrowIfNull(evt);

        JsonArray facts = new();
        if (evt.ProjectName is { } project)
        {
            facts.Add(ProviderPayloadPrimitives.Fact("Project", project));
        }

        facts.Add(ProviderPayloadPrimitives.Fact("Result", BuildResultText(evt)));

        if (FormatDuration(evt.DurationMs) is { } duration)
        {
            facts.Add(ProviderPayloadPrimitives.Fact("Duration", duration));
        }

        JsonArray content =
        [
            ProviderPayloadPrimitives.CardTitle($"Tests failed: {evt.TestSuiteName}", "Attention"),
            ProviderPayloadPrimitives.FactSet(facts)
        ];

        return ProviderPayloadPrimitives.AdaptiveCard(content, "View test run", BuildRunUrl(baseUrl, evt));
    }

    /// <summary>
    /// For example, 2 failed of 10 reads "2 of 10 tests failed". The plural follows TotalCases
    /// only.
    /// </summary>
    private static string BuildResultText(TestRunLifecycleEvent evt) =>
        $"{evt.FailedCases} of {evt.TotalCases} test{(evt.TotalCases == 1 ? "" : "s")} failed";

    /// <summary>
    /// Unlike the spec fallback path, this one has no leading slash. The project, suite and run
    /// public ids go in as query parameters.
    /// </summary>
    private static string BuildRunUrl(string baseUrl, TestRunLifecycleEvent evt) =>
        ProviderPayloadPrimitives.Url(
            baseUrl,
            $"test-runner?project={evt.ProjectPublicId}&suite={evt.TestSuitePublicId}&run={evt.TestRunPublicId}");

    /// <summary>
    /// Picks the unit by size: below one second it prints whole milliseconds, so 850 gives "850ms".
    /// </summary>
    private static string? FormatDuration(long? milliseconds)
    {
        if (milliseconds is not { } ms || ms < 0)
        {
            return null;
        }

        if (ms < 1000)
        {
            return $"{ms}ms";
        }

        var totalSeconds = ms / 1000;
        if (totalSeconds < 60)
        {
            // Prints at most one decimal using the invariant culture, so the separator is always a
            // dot: 1500 gives "1.5s" and 2000 gives "2s".
            return $"{(ms / 1000d).ToString("0.#", CultureInfo.InvariantCulture)}s";
        }

        // Integer division drops leftover milliseconds, and zero seconds are omitted: 125000 gives
        // "2m 5s", 120000 gives "2m", and with no hour unit 3600000 gives "60m".
        var minutes = totalSeconds / 60;
        var seconds = totalSeconds % 60;
        return seconds > 0 ? $"{minutes}m {seconds}s" : $"{minutes}m";
    }
}
