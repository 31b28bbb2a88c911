/*
 * Summarizes the test-case results of all iterations into run-wide and per-test-case response-time
 * and success statistics. CalculateMetrics flattens the results and counts successes and failures
 * over every result. It takes timing figures only from results without an Error and derives
 * throughput from the supplied total elapsed time. CalculatePercentile interpolates over the
 * sorted timings, and CalculatePerTestCaseMetrics applies the same rules to each TestCaseId. An
 * empty input returns the all-zero DTO from CreateEmptyMetrics.
 */
using Qualetro.Modules.Testing.Contracts.Dtos;

namespace Qualetro.Modules.Testing.Infrastructure.Services;

/// <summary>
/// Implementation of performance metrics calculation.
/// </summary>
public class PerformanceMetricsService : IPerformanceMetricsService
{
  /// <inheritdoc />
  public PerformanceMetricsDto CalculateMetrics(
      IReadOnlyList<IterationResultDto> iterationResults,
      long totalElapsedMs)
  {
    // Flatten all test case results
    var allResults = iterationResults
        .SelectMany(ir => ir.Results)
        .ToList();

    if (allResults.Count == 0)
    {
      return CreateEmptyMetrics();
    }

    // Calculate response time percentiles
    var responseTimes = allResults
        .Where(r => r.Error is null) // Exclude errors from timing stats
        .Select(r => r.ElapsedMilliseconds)
        .OrderBy(t => t)
        .ToList();

    var totalRequests = allResults.Count;
    // A result counts as successful when Passed is true or null and no Error is set, so a result
    // without a verdict still counts as a success.
    var successfulRequests = allResults.Count(r => r.Passed != false && r.Error is null);
    var failedRequests = totalRequests - successfulRequests;
    var successRate = totalRequests > 0 ? (double)successfulRequests / totalRequests * 100 : 0;
    // Throughput counts every request, failures included, over the whole elapsed time; for
    // example, 50 requests in 2500 ms give 20 per second.
    var requestsPerSecond = totalElapsedMs > 0 ? (double)totalRequests / totalElapsedMs * 1000 : 0;

    // Calculate percentiles
    long min = 0, max = 0, p50 = 0, p95 = 0, p99 = 0;
    double avg = 0;

    // Timing figures stay zero when every result has an error, even though the counts and rates
    // are still filled in.
    if (responseTimes.Count > 0)
    {
      // responseTimes was sorted ascending above, which these min and max reads and
      // CalculatePercentile rely on.
      min = responseTimes[0];
      max = responseTimes[^1];
      avg = responseTimes.Average();
      p50 = CalculatePercentile(responseTimes, 50);
      p95 = CalculatePercentile(responseTimes, 95);
      p99 = CalculatePercentile(responseTimes, 99);
    }

    // Calculate per-test-case metrics
    var perTestCaseMetrics = CalculatePerTestCaseMetrics(allResults);

    // The error rate is the complement of the success rate, so it covers results with Passed false
    // as well as errored ones.
    return new PerformanceMetricsDto(
        AverageResponseTimeMs: Math.Round(avg, 2),
        MinResponseTimeMs: min,
        MaxResponseTimeMs: max,
        MedianResponseTimeMs: p50,
        P95ResponseTimeMs: p95,
        P99ResponseTimeMs: p99,
        ThroughputPerSecond: Math.Round(requestsPerSecond, 2),
        ErrorRatePercent: Math.Round(totalRequests > 0 ? 100 - successRate : 0, 2),
        TotalRequests: totalRequests,
        FailedRequests: failedRequests,
        SuccessfulRequests: successfulRequests,
        PerTestCase: perTestCaseMetrics);
  }

  /// <summary>Calculates a percentile value from a sorted list of numbers.</summary>
  private static long CalculatePercentile(List<long> sortedValues, int percentile)
  {
    if (sortedValues.Count == 0) return 0;
    if (sortedValues.Count == 1) return sortedValues[0];

    // Linear interpolation between the nearest ranks: for [10,20,30,40,50] at the 95th percentile,
    // index = 0.95 * 4 = 3.8, so the result is 40 + 0.8 * 10 = 48.
    var index = (percentile / 100.0) * (sortedValues.Count - 1);
    var lower = (int)Math.Floor(index);
    var upper = (int)Math.Ceiling(index);

    if (lower == upper) return sortedValues[lower];

    var weight = index - lower;
    // The cast to long truncates the interpolated value, so 47.9 becomes 47.
    return (long)(sortedValues[lower] + weight * (sortedValues[upper] - sortedValues[lower]));
  }

  /// <summary>Calculates per-test-case performance metrics (avg, min, max, P95 response times).</summary>
  private static IReadOnlyList<TestCasePerformanceDto> CalculatePerTestCaseMetrics(
      List<TestCaseExecutionResultDto> allResults)
  {
    // Results without a TestCaseId are left out here but still count in the run-wide totals.
    return allResults
        .Where(r => r.TestCaseId.HasValue)
        .GroupBy(r => r.TestCaseId!.Value)
        .Select(group =>
        {
          var groupList = group.ToList();
          var responseTimes = groupList
              .Where(r => r.Error is null)
              .Select(r => r.ElapsedMilliseconds)
              .OrderBy(t => t)
              .ToList();

          var total = groupList.Count;
          // Uses the same success rule as the run-wide count; the error rate is (total - passed) /
          // total * 100, so 1 failure in 4 gives 25.
          var passed = groupList.Count(r => r.Passed != false && r.Error is null);

          long min = 0, max = 0, p95 = 0;
          double avg = 0;

          if (responseTimes.Count > 0)
          {
            min = responseTimes[0];
            max = responseTimes[^1];
            avg = responseTimes.Average();
            p95 = CalculatePercentile(responseTimes, 95);
          }

          // The name comes from the first result in the group, so a null name there becomes
          // "Unknown" even if later results carry one.
          return new TestCasePerformanceDto(
              TestCaseId: group.Key,
              TestCaseName: groupList.First().TestCaseName ?? "Unknown",
              AverageResponseTimeMs: Math.Round(avg, 2),
              MinResponseTimeMs: min,
              MaxResponseTimeMs: max,
              P95ResponseTimeMs: p95,
              ErrorRatePercent: Math.Round(total > 0 ? (double)(total - passed) / total * 100 : 0, 2),
              RequestCount: total);
        })
        .ToList();
  }

  /// <summary>Creates an empty PerformanceMetricsDto with all values set to zero.</summary>
  private static PerformanceMetricsDto CreateEmptyMetrics()
  {
    // Has the same shape CalculateMetrics returns, with an empty array rather than null for
    // PerTestCase.
    return new PerformanceMetricsDto(
        AverageResponseTimeMs: 0,
        MinResponseTimeMs: 0,
        MaxResponseTimeMs: 0,
        MedianResponseTimeMs: 0,
        P95ResponseTimeMs: 0,
        P99ResponseTimeMs: 0,
        ThroughputPerSecond: 0,
        ErrorRatePercent: 0,
        TotalRequests: 0,
        FailedRequests: 0,
        SuccessfulRequests: 0,
        PerTestCase: Array.Empty<TestCasePerformanceDto>());
  }
}
