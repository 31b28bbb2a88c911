using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;
using Qualetro.Modules.Projects.Contracts.Dtos;
using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Modules.Testing.Domain.Entities;
using Qualetro.Modules.Testing.Domain.Enums;
using Qualetro.Modules.Testing.Domain.ValueObjects;
using Qualetro.Modules.Testing.Infrastructure.Handlers.Seeds;
using Qualetro.Modules.Testing.Infrastructure.Services.Fixtures;
using Qualetro.Shared.Security;

namespace Qualetro.Modules.Testing.Infrastructure.Services.Seeds;

/// <summary>
/// Runs a seed sequence for real: steps in ascending Order, HTTP requests through the proxy
/// client, waits, fixture loops (one request per array element, the element bound under the loop
/// variable name) and test-case references through <see cref="ISeedTestCaseExecutor"/>.
/// Values named in a step's CaptureToVariables ("name:$.path", several separated by ',' or ';')
/// are read from the response body and written into the runtime variables for later steps.
/// A failed step stops the sequence when the seed is StopOnError; the seed's TimeoutSeconds
/// bounds the whole run.
/// </summary>
public class SeedExecutionService(
    IHttpProxyService httpProxyService,
    IVariableSubstitutionService variableSubstitutionService,
    ISeedTestCaseExecutor seedTestCaseExecutor,
    IReadOnlyEnvironmentGuardResolver readOnlyGuardResolver) : ISeedExecutionService
{
    /// <summary>
    /// Returns success only when no step failed. Captured values are written into the caller's
    /// runtimeVariables as the run goes, so the dictionary changes even when the run fails.
    /// </summary>
    public async Task<SeedExecutionResultDto> ExecuteAsync(
        Seed seed,
        string sequenceJson,
        IReadOnlyList<EnvironmentVariableDto> envVariables,
        IDictionary<string, string> runtimeVariables,
        FixtureCache fixtureCache,
        CancellationToken cancellationToken,
        SeedExecutionContext? context = null)
    {
        // Only seed and runtimeVariables are required. A null envVariables or fixtureCache becomes
        // an empty one in SeedRun.
        ArgumentNullException.ThrowIfNull(seed);
        ArgumentNullException.ThrowIfNull(runtimeVariables);

        // This clock starts before parsing and guard resolution, so that time also counts against
        // the per-request budget from RemainingSeconds.
        var total = Stopwatch.StartNew();
        // Corrupt stored JSON throws ValidationException, as the dry run rejects it too.
        var steps = SeedHandlerHelpers.ParseToDomain(sequenceJson);

        // Without a context no scope is known, so requests go out under ReadOnlyTargetGuard.None.
        var readOnlyTarget = context is not null
            ? await readOnlyGuardResolver.ResolveAsync(
                context.OrganizationId, context.ProjectPublicId, context.EnvironmentPublicId, cancellationToken)
            : ReadOnlyTargetGuard.None;

        var run = new SeedRun(seed, envVariables, runtimeVariables, fixtureCache, context, readOnlyTarget, total);

        using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // The floor keeps a zero or negative TimeoutSeconds from cancelling at once or throwing;
        // such a seed gets one second.
        timeoutCts.CancelAfter(TimeSpan.FromSeconds(Math.Max(1, seed.TimeoutSeconds)));

        // OrderBy is stable, so steps that share an Order run in their parsed order.
        foreach (var step in steps.OrderBy(s => s.Order))
        {
            try
            {
                await ExecuteStepAsync(run, step, timeoutCts.Token);
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                // The filter separates the seed timeout from caller cancellation, which
                // propagates. The timeout is recorded against the step that was running, with an
                // elapsed time of 0.
                run.Add(Failed(step, $"Seed timed out after {seed.TimeoutSeconds} seconds.", 0));
                break;
            }

            // Failed stays true after any earlier failure. Without StopOnError the remaining steps
            // still run, and the run still reports failure.
            if (run.Failed && seed.StopOnError) break;
        }

        total.Stop();
        return new SeedExecutionResultDto(
            !run.Failed,
            total.ElapsedMilliseconds,
            run.Results,
            run.Captured,
            run.FirstError);
    }

    private async Task ExecuteStepAsync(SeedRun run, SeedStep step, CancellationToken ct)
    {
        switch (step.Type)
        {
            case SeedStepType.HttpRequest:
                run.Add(await SendAsync(run, step, run.Fixtures, null, null, ct));
                break;

            case SeedStepType.DelayMs:
                var waited = Stopwatch.StartNew();
                // A null DelayMs means no wait. Negative values are clamped, since Task.Delay
                // throws on them (except -1, which waits forever).
                await Task.Delay(Math.Max(0, step.DelayMs ?? 0), ct);
                run.Add(new SeedStepResultDto(step.Order, step.Type, true, waited.ElapsedMilliseconds,
                    null, null, null, null, null, new Dictionary<string, string>()));
                break;

            case SeedStepType.FixtureLoop:
                await RunLoopAsync(run, step, ct);
                break;

            case SeedStepType.TestCaseRef:
                run.Add(await RunTestCaseAsync(run, step, ct));
                break;

            default:
                // Grpc and Plugin steps (and unknown values) have no runner in this module.
                run.Add(Failed(step, $"Seed step type '{step.Type}' cannot be executed; only HttpRequest, DelayMs, FixtureLoop and TestCaseRef steps run.", 0));
                break;
        }
    }

    private async Task RunLoopAsync(SeedRun run, SeedStep step, CancellationToken ct)
    {
        // A null or unknown path, or a root that is not an array, fails the step. An empty array
        // runs no iterations, adds no result and counts as success.
        if (run.Fixtures.GetRoot(step.LoopFixturePath ?? string.Empty) is not JsonArray items)
        {
            run.Add(Failed(step, $"FixtureLoop path '{step.LoopFixturePath}' is not an array or does not exist.", 0));
            return;
        }

        var loopName = string.IsNullOrWhiteSpace(step.LoopVariableName) ? "item" : step.LoopVariableName!;
        for (var index = 0; index < items.Count; index++)
        {
            // Each element is visible as {{fixture.<name>...}} and as flattened {{<name>.field}}
            // variables for this iteration only.
            var iterationFixtures = new FixtureCache(run.Fixtures.Names.Select(n => KeyValuePair.Create(n, run.Fixtures.GetRoot(n))));
            // A copy is bound, so the iteration cache never shares a node with the shared fixture
            // array.
            iterationFixtures.Set(loopName, items[index]?.DeepClone());
            var loopVariables = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Example: element {"id":7,"tags":["a"]} under "item" gives item={...}, item.id="7",
            // item.tags=["a"].
            Flatten(loopName, items[index], loopVariables);

            var result = await SendAsync(run, step, iterationFixtures, loopVariables, index, ct);
            run.Add(result);
            // Only the first failed iteration is kept when StopOnError is set. The outer loop then
            // stops as well, because run.Failed is true.
            if (!result.Success && run.Seed.StopOnError) return;
        }
    }

    private async Task<SeedStepResultDto> SendAsync(
        SeedRun run,
        SeedStep step,
        FixtureCache fixtures,
        IReadOnlyDictionary<string, string>? loopVariables,
        int? iterationIndex,
        CancellationToken ct)
    {
        var watch = Stopwatch.StartNew();
        // A missing Method means GET. The method is sent upper-cased, so "post" goes out as POST.
        var method = (step.Method ?? "GET").ToUpperInvariant();

        // Loop-element variables take precedence over the runtime variables of the run.
        var variables = new Dictionary<string, string>(run.RuntimeVariables, StringComparer.OrdinalIgnoreCase);
        if (loopVariables is not null)
            foreach (var (key, value) in loopVariables) variables[key] = value;

        var unresolved = new List<string>();
        var (url, urlUnresolved) = variableSubstitutionService.Substitute(step.Url ?? string.Empty, run.EnvVariables, variables, null, fixtures);
        unresolved.AddRange(urlUnresolved);
        // The base URL is applied after substitution, so a variable may supply either a full URL
        // or a relative path.
        url = RequestUrlResolver.ResolveAgainstBaseUrl(url, run.EnvVariables);

        Dictionary<string, string>? headers = null;
        if (!string.IsNullOrWhiteSpace(step.HeadersJson))
        {
            Dictionary<string, string>? raw;
            try
            {
                // A literal JSON null deserializes to null, and the fallback below treats it as no
                // headers.
                raw = JsonSerializer.Deserialize<Dictionary<string, string>>(step.HeadersJson);
            }
            catch (JsonException ex)
            {
                // A bad header object fails the step before any request is sent.
                return Failed(step, $"HeadersJson is not a JSON object of strings: {ex.Message}", watch.ElapsedMilliseconds, url, method, iterationIndex);
            }

            var (resolvedHeaders, headerUnresolved) = variableSubstitutionService.SubstituteHeaders(
                (raw ?? []).Select(h => (h.Key, h.Value, true)), run.EnvVariables, variables, null, fixtures);
            headers = resolvedHeaders;
            unresolved.AddRange(headerUnresolved);
        }

        string? body = null;
        // Only an empty body is skipped. A whitespace-only body is still substituted and sent.
        if (!string.IsNullOrEmpty(step.BodyJson))
        {
            var (resolvedBody, bodyUnresolved) = variableSubstitutionService.Substitute(step.BodyJson, run.EnvVariables, variables, null, fixtures);
            body = resolvedBody;
            unresolved.AddRange(bodyUnresolved);
        }

        // Unresolved variables fail the step before any traffic, as they fail the dry run.
        if (unresolved.Count > 0)
        {
            return Failed(step, $"Unresolved variables {string.Join(", ", unresolved.Distinct(StringComparer.OrdinalIgnoreCase))}",
                watch.ElapsedMilliseconds, url, method, iterationIndex);
        }

        // The proxy gets what is left of the seed timeout, and ct still cuts the request off at
        // the overall deadline.
        var response = await httpProxyService.ExecuteRequestAsync(
            url, method, headers, body, run.RemainingSeconds(), run.ReadOnlyTarget, ct);
        watch.Stop();

        if (response.Error is not null)
        {
            // StatusCode 0 means no response arrived, so the result carries a null status.
            return Failed(step, response.Error, watch.ElapsedMilliseconds, url, method, iterationIndex,
                response.StatusCode == 0 ? null : response.StatusCode);
        }

        // Capture runs before the status check, so a response with an unexpected status still
        // writes its captured values into the runtime variables.
        var captured = Capture(step.CaptureToVariables, response.Body);
        run.Capture(captured);

        var error = IsExpectedStatus(step.ExpectedStatusCodes, response.StatusCode)
            ? null
            : $"Unexpected status {response.StatusCode} (expected {(string.IsNullOrWhiteSpace(step.ExpectedStatusCodes) ? "2xx" : step.ExpectedStatusCodes)}).";

        return new SeedStepResultDto(step.Order, step.Type, error is null, watch.ElapsedMilliseconds,
            response.StatusCode, error, url, method, iterationIndex, captured);
    }

    private async Task<SeedStepResultDto> RunTestCaseAsync(SeedRun run, SeedStep step, CancellationToken ct)
    {
        if (run.Context is null)
            return Failed(step, "TestCaseRef steps need the organization, project and environment of the run; none was given.", 0);
        // Guid.Empty is treated the same as no id.
        if (step.TestCasePublicId is not { } testCaseId || testCaseId == Guid.Empty)
            return Failed(step, "TestCaseRef step has no TestCasePublicId.", 0);

        var watch = Stopwatch.StartNew();
        // The executor gets a copy, so only the captures below can change the run's variables.
        var snapshot = new Dictionary<string, string>(run.RuntimeVariables, StringComparer.OrdinalIgnoreCase);
        var result = await seedTestCaseExecutor.ExecuteAsync(run.Context, testCaseId, snapshot, ct);
        watch.Stop();

        int? status = result.StatusCode == 0 ? null : result.StatusCode;
        // The first reason in this order wins: error, blocked, pending, failed assertions, status.
        // A null Passed is not a failure. Here the status is checked only when ExpectedStatusCodes
        // is set, unlike HTTP steps, which default to 2xx.
        var error = result.Error
            ?? (result.IsBlocked ? "The referenced test case was blocked." : null)
            ?? (result.IsPending ? "The referenced test case's endpoint is not implemented (pending)." : null)
            ?? (result.Passed == false ? "The referenced test case failed its assertions." : null)
            ?? (!string.IsNullOrWhiteSpace(step.ExpectedStatusCodes) && !IsExpectedStatus(step.ExpectedStatusCodes, result.StatusCode)
                ? $"Unexpected status {result.StatusCode} (expected {step.ExpectedStatusCodes})."
                : null);

        // The case's own extractions and the step's capture rules both feed the run's variables.
        var captured = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // A failing referenced case captures nothing.
        if (error is null)
        {
            if (result.ExtractedVariables is not null)
                foreach (var (key, value) in result.ExtractedVariables) captured[key] = value;
            // When a name appears in both, the step's capture rules override the case's
            // extraction.
            foreach (var (key, value) in Capture(step.CaptureToVariables, result.Body)) captured[key] = value;
            run.Capture(captured);
        }

        return new SeedStepResultDto(step.Order, step.Type, error is null, watch.ElapsedMilliseconds,
            status, error, result.ResolvedUrl, result.ResolvedMethod, null, captured);
    }

    /// <summary>
    /// Without ExpectedStatusCodes any 2xx passes; otherwise the comma-separated list decides.
    /// </summary>
    private static bool IsExpectedStatus(string? expected, int statusCode)
    {
        if (string.IsNullOrWhiteSpace(expected)) return statusCode is >= 200 and < 300;

        // Example: "200, 201;204" accepts 200, 201 and 204. Non-numeric entries are ignored, so a
        // list with no numbers matches nothing.
        return expected.Split([',', ';', ' '], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Any(code => int.TryParse(code, out var value) && value == statusCode);
    }

    private static Dictionary<string, string> Capture(string? rules, string? body)
    {
        var captured = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // An empty or non-JSON body captures nothing and does not fail the step.
        if (string.IsNullOrWhiteSpace(rules) || string.IsNullOrEmpty(body)) return captured;

        JsonDocument document;
        try
        {
            document = JsonDocument.Parse(body);
        }
        catch (JsonException)
        {
            return captured;
        }

        using (document)
        {
            foreach (var rule in rules.Split([',', ';', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                var separator = rule.IndexOf(':');
                // Only the first ':' splits a rule, so "id:$.a:b" reads path "$.a:b". Rules with
                // no colon or an empty name are skipped.
                if (separator <= 0) continue;

                var name = rule[..separator].Trim();
                var element = JsonPathNavigator.Navigate(document.RootElement, rule[(separator + 1)..].Trim());
                var value = element.HasValue ? JsonPathNavigator.ToStringValue(element.Value) : null;
                // A value that is not found adds nothing, so an earlier value of the name stays.
                if (value is not null) captured[name] = value;
            }
        }

        return captured;
    }

    /// <summary>
    /// Objects are stored as JSON text and also expanded per key. Strings are stored unquoted,
    /// arrays and numbers as JSON text, and JSON null as "null". Example: {"a":{"b":1}} under "x"
    /// gives x, x.a={"b":1} and x.a.b="1".
    /// </summary>
    internal static void Flatten(string prefix, JsonNode? node, Dictionary<string, string> target)
    {
        switch (node)
        {
            case JsonObject obj:
                target[prefix] = obj.ToJsonString();
                foreach (var (key, child) in obj) Flatten($"{prefix}.{key}", child, target);
                break;
            case JsonValue value when value.TryGetValue<string>(out var text):
                target[prefix] = text;
                break;
            case null:
                target[prefix] = "null";
                break;
            default:
                target[prefix] = node.ToJsonString();
                break;
        }
    }

    /// <summary>
    /// A failed step never carries captured values.
    /// </summary>
    private static SeedStepResultDto Failed(
        SeedStep step,
        string error,
        long elapsedMs,
        string? url = null,
        string? method = null,
        int? iterationIndex = null,
        int? statusCode = null) =>
        new(step.Order, step.Type, false, elapsedMs, statusCode, error, url, method, iterationIndex,
            new Dictionary<string, string>());

    /// <summary>
    /// State of one seed run: inputs, step results, captured values and the first error.
    /// </summary>
    private sealed class SeedRun(
        Seed seed,
        IReadOnlyList<EnvironmentVariableDto> envVariables,
        IDictionary<string, string> runtimeVariables,
        FixtureCache fixtures,
        SeedExecutionContext? context,
        ReadOnlyTargetGuard readOnlyTarget,
        Stopwatch total)
    {
        public Seed Seed { get; } = seed;
        public IReadOnlyList<EnvironmentVariableDto> EnvVariables { get; } = envVariables ?? [];
        public IDictionary<string, string> RuntimeVariables { get; } = runtimeVariables;
        public FixtureCache Fixtures { get; } = fixtures ?? new FixtureCache();
        public SeedExecutionContext? Context { get; } = context;
        public ReadOnlyTargetGuard ReadOnlyTarget { get; } = readOnlyTarget;
        public List<SeedStepResultDto> Results { get; } = [];
        public Dictionary<string, string> Captured { get; } = new(StringComparer.OrdinalIgnoreCase);
        public string? FirstError { get; private set; }
        public bool Failed => FirstError is not null;

        public void Add(SeedStepResultDto result)
        {
            Results.Add(result);
            // Only the first failure is kept, formatted as "Step 3[2]: message" for iteration 2 of
            // step 3.
            if (!result.Success && FirstError is null)
                FirstError = $"Step {result.Order}{(result.IterationIndex is { } i ? $"[{i}]" : string.Empty)}: {result.Error}";
        }

        /// <summary>
        /// Captured values go into the caller's runtime variables, so later steps and cases see them.
        /// </summary>
        public void Capture(IReadOnlyDictionary<string, string> values)
        {
            foreach (var (key, value) in values)
            {
                // This writes into the caller's dictionary, not a copy.
                RuntimeVariables[key] = value;
                Captured[key] = value;
            }
        }

        /// <summary>
        /// Per-request timeout: what is left of the seed's overall timeout, at least one second.
        /// </summary>
        public int RemainingSeconds() =>
            Math.Max(1, (int)Math.Ceiling(Seed.TimeoutSeconds - total.Elapsed.TotalSeconds));
    }
}
