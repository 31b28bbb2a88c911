/*
 * Immutable scenario-run outcome whose pass, fail and skip counts are stored as given, not
 * computed here.
 */
namespace Qualetro.Modules.Testing.Contracts.Dtos;

public record TestScenarioExecutionResultDto(
    List<ScenarioStepExecutionResultDto> StepResults,
    Dictionary<string, string> RuntimeVariables,
    bool AllPassed,
    long TotalElapsedMs,
    Guid? ScenarioRunPublicId,
    int TotalSteps,
    int PassedSteps,
    int FailedSteps,
    int SkippedSteps
);
