/*
 * Three progress callbacks keyed by a string run id: a single iteration's outcome, running
 * throughput and error counts, and the final metrics.
 */
using Qualetro.Modules.Testing.Contracts.Dtos;

namespace Qualetro.Modules.Testing.Infrastructure.Services;

public interface IPerformanceRunProgressReporter
{
    Task ReportIterationCompletedAsync(
        string runId,
        int iterationNumber,
        bool passed,
        long elapsedMs,
        int totalIterations);

    Task ReportProgressAsync(
        string runId,
        int completedIterations,
        int totalIterations,
        double throughputPerSecond,
        int errorCount);

    /// <summary>
    /// Takes the PerformanceMetricsDto type that IPerformanceMetricsService.CalculateMetrics
    /// returns.
    /// </summary>
    Task ReportCompletedAsync(
        string runId,
        PerformanceMetricsDto metrics);
}
