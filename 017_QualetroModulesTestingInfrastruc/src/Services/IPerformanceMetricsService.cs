/*
 * Computes a PerformanceMetricsDto synchronously from per-iteration results and the run's total
 * elapsed milliseconds.
 */
using Qualetro.Modules.Testing.Contracts.Dtos;

namespace Qualetro.Modules.Testing.Infrastructure.Services;

public interface IPerformanceMetricsService
{
    PerformanceMetricsDto CalculateMetrics(
        IReadOnlyList<IterationResultDto> iterationResults,
        long totalElapsedMs);
}
