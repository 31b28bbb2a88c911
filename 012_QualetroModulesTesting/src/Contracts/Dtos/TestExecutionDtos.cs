/*
 * Immutable positional records hold execution outcomes for a single step, a variable extraction
 * and a whole suite run. The suite record bundles per-test-case results and extracted variables
 * with optional iteration, performance, seed and snapshot details. They compute nothing, and every
 * value comes from the constructor.
 */
using Qualetro.Modules.Testing.Contracts.Enums;
using Qualetro.Modules.Testing.Domain.Entities;

namespace Qualetro.Modules.Testing.Contracts.Dtos;

/// <summary>
/// ParentStepOrder, IterationNumber and ThreadNumber default to null, so callers may omit them.
/// </summary>
public record StepExecutionResultDto(
    Guid TestCasePublicId,
    string Name,
    string? ModuleName,
    string? FeatureName,
    string Method,
    string Url,
    TestCaseType TestCaseType,
    int StatusCode,
    int ResponseTimeMs,
    string? ResponseBody,
    bool IsSuccess,
    List<AssertionResultDto> AssertionResults,
    Dictionary<string, string> ExtractedVariables,
    string? ExecutionError,
    int? ParentStepOrder = null,
    int? IterationNumber = null,
    int? ThreadNumber = null
);

public record ExtractionResultDto(
    Guid ExtractionPublicId,
    ExtractionSource ExtractionType,
    string VariableName,
    string? ExpectedValue,
    string? ActualValue,
    bool IsVariableSet,
    bool HasSucceeded,
    string? ErrorMessage
);

/// <summary>
/// Iterations and Threads default to 1 and the other optional details to null; AllPassed is stored
/// as given, not derived from Results.
/// </summary>
public record TestSuiteExecutionResultDto(
    IReadOnlyList<TestCaseExecutionResultDto> Results,
    IReadOnlyDictionary<string, string> ExtractedVariables,
    bool AllPassed,
    long TotalElapsedMs,
    Guid? TestRunPublicId = null,
    int Iterations = 1,
    IReadOnlyList<IterationResultDto>? IterationResults = null,
    string? DataSetName = null,
    int? DataRowCount = null,
    int Threads = 1,
    PerformanceMetricsDto? PerformanceMetrics = null,
    SeedExecutionResultDto? PreRunSeedResult = null,
    SeedExecutionResultDto? PostRunSeedResult = null,
    SnapshotRestoreResultDto? ResetSnapshotResult = null
);
