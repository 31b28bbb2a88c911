namespace Qualetro.Modules.Testing.Infrastructure.Services;

/// <summary>
/// Reports live progress for an in-flight test suite execution, keyed by the
/// same short client-visible runId the caller passes to
/// <see cref="ISuiteExecutionService"/>.
/// </summary>
public interface ISuiteRunProgressReporter
{
    /// <summary>
    /// Sent before each case runs, with its position in the suite.
    /// </summary>
    Task ReportCaseStartedAsync(
        string runId,
        Guid caseId,
        int caseIndex,
        int totalCases,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Pending and blocked are reported separately from passed. The optional variable maps show
    /// what went into the case and what it extracted, for chained runs.
    /// </summary>
    Task ReportCaseCompletedAsync(
        string runId,
        Guid caseId,
        bool passed,
        bool isPending,
        bool isBlocked,
        int statusCode,
        long elapsedMs,
        int completedCount,
        int totalCases,
        IReadOnlyDictionary<string, string>? variablesIn = null,
        IReadOnlyDictionary<string, string>? extractedVariables = null,
        CancellationToken cancellationToken = default);
}
