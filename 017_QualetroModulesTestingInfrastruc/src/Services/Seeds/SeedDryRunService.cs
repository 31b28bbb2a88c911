/*
 * Previews a seed's pre-run sequence without sending any traffic. The sequence JSON is parsed into
 * steps, and the steps are walked in Order. Each wait or call is added to a planned list, and
 * problems go into separate error and warning lists. The URL of each HTTP call, including one per
 * fixture-loop element, is substituted from environment variables, loop variables and the fixture
 * cache, then resolved against the environment variables.
 */
using System.Text.Json.Nodes;
using Qualetro.Modules.Projects.Contracts.Dtos;
using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Modules.Testing.Domain.Entities;
using Qualetro.Modules.Testing.Domain.Enums;
using Qualetro.Modules.Testing.Domain.ValueObjects;
using Qualetro.Modules.Testing.Infrastructure.Handlers.Seeds;
using Qualetro.Modules.Testing.Infrastructure.Services.Fixtures;

namespace Qualetro.Modules.Testing.Infrastructure.Services.Seeds;

public class SeedDryRunService(IVariableSubstitutionService variableSubstitutionService) : ISeedDryRunService
{
    public SeedDryRunResultDto DryRun(
        Seed seed,
        string sequenceJson,
        IReadOnlyList<EnvironmentVariableDto> envVariables,
        FixtureCache fixtureCache)
    {
        var planned = new List<SeedPlannedCallDto>();
        var errors = new List<string>();
        var warnings = new List<string>();

        List<SeedStep> steps;

        try
        {
            steps = SeedHandlerHelpers.ParseToDomain(sequenceJson);
        }
        catch (Exception ex)
        {
            // A parse failure ends the preview at once with an empty plan and this single error.
            errors.Add($"Sequence parse error: {ex.Message}");

            return new SeedDryRunResultDto(false, planned, errors, warnings);
        }

        // Steps are taken by ascending Order rather than by their position in the JSON, so planned
        // entries come out in that order.
        foreach (var step in steps.OrderBy(s => s.Order))
        {
            switch (step.Type)
            {
                case SeedStepType.DelayMs:
                    // No traffic — only the wait is listed.
                    planned.Add(new SeedPlannedCallDto(
                        step.Order,
                        step.Type,
                        null,
                        null,
                        null,
                        $"Wait {step.DelayMs}ms"));
                    break;

                case SeedStepType.HttpRequest:
                    AddResolvedCall(step, envVariables, fixtureCache, planned, errors, warnings, iterationIndex: null, loopVariables: null);
                    break;

                case SeedStepType.FixtureLoop:
                    // A missing path is looked up as the empty string. Anything that is not a JSON
                    // array, including no root at all, becomes an error and adds nothing to the
                    // plan.
                    var loopRoot = fixtureCache.GetRoot(step.LoopFixturePath ?? string.Empty);

                    if (loopRoot is not JsonArray loopArray)
                    {
                        errors.Add($"Step {step.Order}: FixtureLoop path '{step.LoopFixturePath}' is not an array or does not exist.");

                        break;
                    }

                    // An empty array only warns, so the dry run can still succeed, but the step
                    // contributes no planned calls.
                    if (loopArray.Count == 0)
                    {
                        warnings.Add($"Step {step.Order}: FixtureLoop over '{step.LoopFixturePath}' has zero elements.");
                    }
                    else
                    {
                        // Each element gets its own planned call. For a three-element array the
                        // step adds three entries with iteration indices 0, 1 and 2, and their
                        // messages are tagged [0], [1] and [2].
                        for (var index = 0; index < loopArray.Count; index++)
                        {
                            // A fresh dictionary per element keeps one iteration's flattened
                            // values out of the next. The element is flattened under the loop
                            // variable name, or under item when none is set.
                            var loopVariables = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                            SeedExecutionService.Flatten(string.IsNullOrWhiteSpace(step.LoopVariableName) ? "item" : step.LoopVariableName, loopArray[index], loopVariables);
                            AddResolvedCall(step, envVariables, fixtureCache, planned, errors, warnings, index, loopVariables);
                        }
                    }

                    break;

                case SeedStepType.TestCaseRef:
                    // The referenced case is executed at run time, so its HTTP call cannot be previewed.
                    warnings.Add($"Step {step.Order}: TestCaseRef executes the referenced test case at run time; the dry run cannot preview its HTTP call.");

                    planned.Add(new SeedPlannedCallDto(
                        step.Order,
                        step.Type,
                        null,
                        null,
                        null,
                        $"Run TestCase {step.TestCasePublicId}"));
                    break;

                default:
                    // Grpc and Plugin steps (and unknown values) have no runner, so a real run fails on them.
                    errors.Add($"Step {step.Order}: seed step type '{step.Type}' cannot be executed; only HttpRequest, DelayMs, FixtureLoop and TestCaseRef steps run.");
                    break;
            }
        }

        // Success depends only on errors, so warnings such as empty loops or non-absolute URLs
        // never make it false.
        return new SeedDryRunResultDto(errors.Count == 0, planned, errors, warnings);
    }

    /// <summary>
    /// Resolves one HTTP call's URL and writes problems into the shared lists. It appends a planned
    /// entry every time, even when variables stay unresolved.
    /// </summary>
    private void AddResolvedCall(
        SeedStep step,
        IReadOnlyList<EnvironmentVariableDto> envVariables,
        FixtureCache fixtureCache,
        List<SeedPlannedCallDto> planned,
        List<string> errors,
        List<string> warnings,
        int? iterationIndex,
        IReadOnlyDictionary<string, string>? loopVariables)
    {
        var scope = iterationIndex.HasValue ? $"[{iterationIndex}]" : string.Empty;
        var (substitutedUrl, variableWarnings) = variableSubstitutionService.Substitute(
            step.Url,
            envVariables,
            loopVariables,
            null,
            fixtureCache);

        // Unresolved variables from substitution are recorded as errors rather than warnings, so
        // they fail the dry run.
        if (variableWarnings.Count > 0)
        {
            errors.Add($"Step {step.Order}{scope}: unresolved variables {string.Join(", ", variableWarnings)}");
        }

        substitutedUrl = RequestUrlResolver.ResolveAgainstBaseUrl(substitutedUrl, envVariables);

        // A blank URL skips this check, and any other URL that is still not absolute HTTP only
        // warns.
        if (!string.IsNullOrWhiteSpace(substitutedUrl) && !RequestUrlResolver.IsAbsoluteHttp(substitutedUrl))
        {
            warnings.Add($"Step {step.Order}{scope}: resolved URL '{substitutedUrl}' is not absolute — set an environment BaseUrl or use an absolute URL.");
        }

        // The method defaults to GET and is upper-cased, so post is listed as POST.
        planned.Add(new SeedPlannedCallDto(
            step.Order,
            step.Type,
            (step.Method ?? "GET").ToUpperInvariant(),
            substitutedUrl,
            iterationIndex,
            null));
    }
}
