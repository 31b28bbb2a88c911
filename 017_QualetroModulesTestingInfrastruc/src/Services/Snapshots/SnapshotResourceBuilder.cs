using System.Text.RegularExpressions;
using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Modules.Testing.Domain.Enums;
using Qualetro.Modules.Testing.Domain.ValueObjects;

namespace Qualetro.Modules.Testing.Infrastructure.Services.Snapshots;

/// <summary>
/// Builds the per-resource list that gets persisted alongside a test/pipeline snapshot
/// from a planned step list (which carries Url/Method/DeleteViaTemplate)
/// and an execution result (which carries CapturedVariables per step).
///
/// Each successful HttpRequest step is turned into an explicit cleanup call, either from
/// its DeleteViaTemplate or, for POST steps with a captured 'id', an implied DELETE.
/// Steps that cannot be turned into a cleanup call surface a warning so users know
/// which resources need their own inverse-call recipe.
/// </summary>
public static class SnapshotResourceBuilder
{
    /// <summary>
    /// Names may contain letters, digits, '_', '-' and '.', and the braces allow whitespace inside
    /// them.
    /// </summary>
    private static readonly Regex CapturedPlaceholderRegex = new(
        @"\{\{\s*captured\.([A-Za-z0-9_\-\.]+)\s*\}\}",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Recorded resources are numbered 0, 1, 2… in step order. Steps that are failed, absent or
    /// skipped take no number, so the numbering has no gaps.
    /// </summary>
    public static SnapshotBuildResult Build(IReadOnlyList<SeedStep> steps, SeedExecutionResultDto executionResult)
    {
        ArgumentNullException.ThrowIfNull(steps);
        ArgumentNullException.ThrowIfNull(executionResult);

        var resources = new List<SnapshotResource>();
        var skippedSteps = new List<string>();

        // Step results are keyed by Order; the first result per order is used.
        var resultsByOrder = executionResult.StepResults
            .GroupBy(r => r.Order)
            .ToDictionary(g => g.Key, g => g.First());
        var recordedOrder = 0;

        foreach (var step in steps.OrderBy(s => s.Order))
        {
            switch (step.Type)
            {
                case SeedStepType.HttpRequest:
                    // A step with no result or a failed result is left out, and no warning is
                    // added.
                    if (!resultsByOrder.TryGetValue(step.Order, out var result) || !result.Success)
                    {
                        // No result, or the step failed: nothing to record.
                        break;
                    }

                    var resource = TryBuildHttpResource(step, result, recordedOrder, skippedSteps);
                    if (resource is null) break;

                    resources.Add(resource);
                    recordedOrder++;
                    break;

                case SeedStepType.FixtureLoop:
                    skippedSteps.Add(
                        $"Step #{step.Order} (FixtureLoop '{step.LoopFixturePath}') was skipped — " +
                        "snapshot recording does not track loop-generated resources yet. " +
                        "Fixture loops remain functional at runtime.");
                    break;

                case SeedStepType.Grpc:
                    // Nothing is recorded for this step type, and no warning is raised.
                    break;

                case SeedStepType.Plugin:
                    // Nothing is recorded for this step type, and no warning is raised.
                    break;

                default:
                    skippedSteps.Add($"Step #{step.Order} has unknown type '{step.Type}' and was skipped.");
                    break;
            }
        }

        return new SnapshotBuildResult(resources, skippedSteps);
    }

    private static SnapshotResource? TryBuildHttpResource(
        SeedStep step,
        SeedStepResultDto result,
        int recordedOrder,
        List<string> warnings)
    {
        var captured = result.CapturedVariables;
        // Applies before the template path as well, so a template without any {{captured.X}} still
        // needs at least one capture.
        if (captured is null || captured.Count == 0)
        {
            warnings.Add(
                $"Step #{step.Order} ({step.Method} {step.Url}) captured no values — " +
                "cannot derive a cleanup call. Add a capture like 'id:$.id' or a DeleteViaTemplate.");
            return null;
        }

        // Step 1: if the user wrote an explicit inverse-call template, use it as the
        // primary path. Resolve `{{captured.X}}` from whatever was captured.
        if (!string.IsNullOrWhiteSpace(step.DeleteViaTemplate))
        {
            // Every missing key is collected so the warning can list them all at once.
            var resolved = ResolveCapturedPlaceholders(step.DeleteViaTemplate!, captured, out var unresolved);

            if (unresolved.Count > 0)
            {
                warnings.Add(
                    $"Step #{step.Order} DeleteViaTemplate references unknown captures: {string.Join(", ", unresolved)}");
                return null;
            }

            // Required format: "METHOD URL" (whitespace-separated). Anything else is a template-author bug; surface it.
            if (!TrySplitMethodAndUrl(resolved, out var method, out var url))
            {
                warnings.Add($"Step #{step.Order} DeleteViaTemplate is not in 'METHOD URL' format: '{resolved}'.");
                return null;
            }

            // ResourceId is informational: the 'id' capture if present,
            // otherwise the first value the user captured.
            var id = captured.TryGetValue("id", out var idValue) ? idValue : captured.Values.First();

            return new SnapshotResource
            {
                Order = recordedOrder,
                ResourceType = GuessResourceType(step.Url),
                ResourceId = id,
                Method = method,
                Url = url
            };
        }

        // Step 2: implicit POST-then-DELETE default. Only POST steps with an 'id'
        // capture qualify — anything else needs the user to spell out an explicit
        // template.
        if (!string.Equals(step.Method, "POST", StringComparison.OrdinalIgnoreCase))
        {
            warnings.Add(
                $"Step #{step.Order} ({step.Method} {step.Url}) has no DeleteViaTemplate and is not a POST — " +
                "cleanup cannot be derived automatically.");
            return null;
        }

        if (!captured.TryGetValue("id", out var createdId) || string.IsNullOrWhiteSpace(createdId))
        {
            warnings.Add(
                $"Step #{step.Order} ({step.Method} {step.Url}) has no captured 'id' — " +
                "cleanup cannot be derived automatically. Provide a DeleteViaTemplate.");
            return null;
        }

        // The resolved request URL is used before the raw template URL, so the DELETE targets the
        // address the POST actually hit.
        var resolvedPostUrl = result.ResolvedUrl ?? step.Url ?? string.Empty;
        var deleteUrl = JoinUrl(resolvedPostUrl, createdId);

        return new SnapshotResource
        {
            Order = recordedOrder,
            ResourceType = GuessResourceType(resolvedPostUrl),
            ResourceId = createdId,
            Method = "DELETE",
            Url = deleteUrl
        };
    }

    private static string ResolveCapturedPlaceholders(
        string template,
        IReadOnlyDictionary<string, string> captured,
        out List<string> unresolved)
    {
        var missing = new List<string>();
        var resolved = CapturedPlaceholderRegex.Replace(template, match =>
        {
            var key = match.Groups[1].Value;
            // This lookup uses the captured dictionary's own comparer; the regex matching
            // "captured" ignores case, but the key lookup may not.
            if (captured.TryGetValue(key, out var value)) return value;

            missing.Add(key);
            return match.Value;
        });

        unresolved = missing;
        return resolved;
    }

    private static bool TrySplitMethodAndUrl(string text, out string method, out string url)
    {
        method = string.Empty;
        url = string.Empty;

        var trimmed = text.Trim();
        var separator = trimmed.IndexOf(' ');
        // Splits at the first space only, so "DELETE /a/{id}" gives DELETE and /a/{id}. A leading
        // or trailing space-only split fails. Tabs do not count as separators.
        if (separator <= 0 || separator == trimmed.Length - 1) return false;

        method = trimmed[..separator].Trim().ToUpperInvariant();
        url = trimmed[(separator + 1)..].Trim();
        return method.Length > 0 && url.Length > 0;
    }

    private static string JoinUrl(string baseUrl, string id)
    {
        // The id goes before the query string: "/orders?x=1" with id 7 gives "/orders/7?x=1".
        var queryIdx = baseUrl.IndexOf('?');
        var path = queryIdx >= 0 ? baseUrl[..queryIdx] : baseUrl;
        var query = queryIdx >= 0 ? baseUrl[queryIdx..] : string.Empty;

        // Trailing slashes are trimmed so "/orders/" and "/orders" both give "/orders/7".
        return path.TrimEnd('/') + "/" + id + query;
    }

    private static string? GuessResourceType(string url)
    {
        // The last URL path segment serves as a resource type tag for the UI
        // ("project", "order", etc.). Falls back to null when it is blank.
        if (string.IsNullOrWhiteSpace(url)) return null;

        var queryIdx = url.IndexOf('?');
        var path = queryIdx >= 0 ? url[..queryIdx] : url;
        // The query is removed first, so "/api/orders?x=1" gives "orders". A full URL made only of
        // a host gives the host name.
        var lastSegment = path.TrimEnd('/').Split('/')
            .LastOrDefault();

        return string.IsNullOrWhiteSpace(lastSegment) ? null : lastSegment;
    }
}
