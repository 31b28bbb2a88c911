using Microsoft.Extensions.Logging;
using Qualetro.Modules.Testing.Contracts.Dtos;

namespace Qualetro.Modules.Testing.Infrastructure.Services;

/// <summary>
/// Reports the live progress of suite, scenario and performance runs to the host's log, keyed by
/// the run id. A host with a push channel to clients registers its own reporter instead.
/// </summary>
public class LoggingRunProgressReporter(ILogger<LoggingRunProgressReporter> logger)
    : ISuiteRunProgressReporter, IScenarioRunProgressReporter, IPerformanceRunProgressReporter
{
    public Task ReportCaseStartedAsync(
        string runId, Guid caseId, int caseIndex, int totalCases, CancellationToken cancellationToken = default)
    {
        logger.LogDebug("Run {RunId}: case {CaseId} started ({Index}/{Total})", runId, caseId, caseIndex, totalCases);
        return Task.CompletedTask;
    }

    public Task ReportCaseCompletedAsync(
        string runId, Guid caseId, bool passed, bool isPending, bool isBlocked, int statusCode, long elapsedMs,
        int completedCount, int totalCases, IReadOnlyDictionary<string, string>? variablesIn = null,
        IReadOnlyDictionary<string, string>? extractedVariables = null, CancellationToken cancellationToken = default)
    {
        // Variable values are left out of the log; they may hold secrets.
        logger.LogDebug(
            "Run {RunId}: case {CaseId} {Outcome} with status {StatusCode} in {ElapsedMs} ms ({Completed}/{Total})",
            runId, caseId, Outcome(passed, isPending, isBlocked), statusCode, elapsedMs, completedCount, totalCases);
        return Task.CompletedTask;
    }

    public Task ReportStepStartedAsync(
        string runId, Guid stepId, int stepIndex, int totalSteps, CancellationToken cancellationToken = default)
    {
        logger.LogDebug("Run {RunId}: step {StepId} started ({Index}/{Total})", runId, stepId, stepIndex, totalSteps);
        return Task.CompletedTask;
    }

    public Task ReportStepCompletedAsync(
        string runId, Guid stepId, bool passed, bool wasSkipped, bool isPending, int statusCode, long elapsedMs,
        int completedCount, int totalSteps, CancellationToken cancellationToken = default)
    {
        logger.LogDebug(
            "Run {RunId}: step {StepId} {Outcome} with status {StatusCode} in {ElapsedMs} ms ({Completed}/{Total})",
            runId, stepId, wasSkipped ? "skipped" : Outcome(passed, isPending, false), statusCode, elapsedMs,
            completedCount, totalSteps);
        return Task.CompletedTask;
    }

    public Task ReportIterationCompletedAsync(
        string runId, int iterationNumber, bool passed, long elapsedMs, int totalIterations)
    {
        logger.LogDebug("Run {RunId}: iteration {Iteration}/{Total} {Outcome} in {ElapsedMs} ms",
            runId, iterationNumber, totalIterations, passed ? "passed" : "failed", elapsedMs);
        return Task.CompletedTask;
    }

    public Task ReportProgressAsync(
        string runId, int completedIterations, int totalIterations, double throughputPerSecond, int errorCount)
    {
        logger.LogDebug("Run {RunId}: {Completed}/{Total} iterations, {Throughput}/s, {Errors} errors",
            runId, completedIterations, totalIterations, throughputPerSecond, errorCount);
        return Task.CompletedTask;
    }

    public Task ReportCompletedAsync(string runId, PerformanceMetricsDto metrics)
    {
        logger.LogInformation(
            "Run {RunId} completed: {Total} requests, average {Average} ms, p95 {P95} ms, {ErrorRate}% errors",
            runId, metrics.TotalRequests, metrics.AverageResponseTimeMs, metrics.P95ResponseTimeMs, metrics.ErrorRatePercent);
        return Task.CompletedTask;
    }

    private static string Outcome(bool passed, bool isPending, bool isBlocked) =>
        isBlocked ? "blocked" : isPending ? "pending" : passed ? "passed" : "failed";
}
