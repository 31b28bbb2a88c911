namespace Qualetro.Modules.Testing.Infrastructure.Services;

/// <summary>
/// Evaluates a per-step conditional guard (ApiScenarioStep.ConditionJson).
/// Kept as a DI seam so the supported expression deliberately stays minimal:
/// adding operator expressions (e.g. {{x}} === 200) is a contained change here.
/// </summary>
public interface IScenarioConditionEvaluator
{
    /// <summary>
    /// Returns (runStep, skipReason). Fail-open: a null/malformed/unsupported
    /// condition returns (true, null) so a typo can never silently disable a step.
    /// </summary>
    (bool RunStep, string? SkipReason) Evaluate(
        string? conditionJson,
        Dictionary<string, string> runtimeVariables,
        int? previousStatusCode);
}
