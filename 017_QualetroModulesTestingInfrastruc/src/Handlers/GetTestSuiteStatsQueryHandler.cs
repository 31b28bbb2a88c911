/*
 * Builds pass/fail statistics for one test suite from its completed runs, optionally limited to
 * one environment of the suite's project. Handle finds the non-deleted suite in the testing
 * context and resolves the environment through the projects context. It then loads all Passed,
 * Failed and Error runs in one query and computes every aggregate, the last-run status and a
 * two-run trend in memory. CreateEmptyStats supplies the zero result when the environment is not
 * in the project or no completed run matches.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Projects.Domain.Entities;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Modules.Testing.Application.Queries.GetTestSuiteStats;
using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Modules.Testing.Domain.Entities;
using Qualetro.Modules.Testing.Infrastructure.Data;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Testing.Infrastructure.Handlers;

public class GetTestSuiteStatsQueryHandler : IQueryHandler<GetTestSuiteStatsQuery, TestSuiteStatsDto>
{
    private readonly TestingDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;

    public GetTestSuiteStatsQueryHandler(TestingDbContext dbContext, ProjectsDbContext projectsDbContext)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
    }

    public async Task<TestSuiteStatsDto> Handle(
        GetTestSuiteStatsQuery request,
        CancellationToken cancellationToken)
    {
        // Only fetch needed columns
        var testSuite = await _dbContext.TestSuites
            .AsNoTracking()
            .Where(t => t.PublicId == request.TestSuitePublicId && !t.IsDeleted)
            .Select(t => new { t.Id, t.PublicId, t.Name, t.ProjectId })
            .FirstOrDefaultAsync(cancellationToken);

        // A missing or soft-deleted suite ends the query with a NotFoundException carrying the
        // TEST_SUITE_NOT_FOUND code.
        if (testSuite == null)
        {
            throw new Shared.Exceptions.NotFoundException(
                "Test suite not found.", "TEST_SUITE_NOT_FOUND");
        }

        // If specific environmentPublicId requested, resolve to internal Id for filtering
        long? targetEnvId = null;
        if (request.EnvironmentPublicId.HasValue)
        {
            // The lookup is limited to the suite's own project, so an environment from another
            // project counts as not found. Because it selects a non-nullable long,
            // FirstOrDefaultAsync returns 0 when no row matches, and the next check tests for that
            // 0.
            targetEnvId = await _projectsDbContext.Environments
                .AsNoTracking()
                .Where(e => e.PublicId == request.EnvironmentPublicId.Value && e.ProjectId == testSuite.ProjectId)
                .Select(e => e.Id)
                .FirstOrDefaultAsync(cancellationToken);
        }
        // If EnvironmentPublicId provided but not found in this project, return empty stats
        // (no completed runs can exist for a non-existent env)
        if (request.EnvironmentPublicId.HasValue && targetEnvId == 0)
        {
            return CreateEmptyStats(testSuite.PublicId, testSuite.Name);
        }

        // Only these three statuses count as completed, so runs in any other status are left out
        // of every count, average and trend below.
        var completedStatuses = new[]
        {
            TestRunStatus.Passed,
            TestRunStatus.Failed,
            TestRunStatus.Error
        };

        // Fetch all completed runs for this suite — single query
        var allRuns = await _dbContext.TestRuns
            .AsNoTracking()
            .Where(r => r.TestSuiteId == testSuite.Id
                && completedStatuses.Contains(r.Status)
                && (!targetEnvId.HasValue || r.EnvironmentId == targetEnvId.Value))
            .Select(r => new
            {
                r.Status,
                r.DurationMs,
                r.TotalCases,
                r.PassedCases,
                r.FailedCases,
                r.CreatedAt
            })
            .ToListAsync(cancellationToken);

        // Returning here means the division and the Max calls below never run on an empty list.
        if (allRuns.Count == 0)
        {
            return CreateEmptyStats(testSuite.PublicId, testSuite.Name);
        }

        // Compute all aggregates in-memory from the single result set
        var totalRuns = allRuns.Count;
        var passedRuns = allRuns.Count(r => r.Status == TestRunStatus.Passed);
        var failedRuns = allRuns.Count(r => r.Status == TestRunStatus.Failed);
        var errorRuns = allRuns.Count(r => r.Status == TestRunStatus.Error);
        // Example: 3 passed out of 8 runs gives 37.5, and 2 of 3 gives 66.666..., which rounds to
        // 66.7.
        var passRate = Math.Round((double)passedRuns / totalRuns * 100, 1);

        // Runs without a duration are left out of the average instead of counting as zero. The
        // cast truncates, so 100 and 151 ms average to 125. If no run has a duration, the average
        // is null.
        var runsWithDuration = allRuns.Where(r => r.DurationMs.HasValue).ToList();
        var avgDurationMs = runsWithDuration.Count > 0
            ? (long)runsWithDuration.Average(r => r.DurationMs!.Value)
            : (long?)null;

        // Case counts are summed over all completed runs.
        var totalCases = allRuns.Sum(r => r.TotalCases);
        var totalPassedCases = allRuns.Sum(r => r.PassedCases);
        var totalFailedCases = allRuns.Sum(r => r.FailedCases);

        var lastRun = allRuns.Max(r => r.CreatedAt);
        // The status is "failed" only when the newest Failed or Error run has exactly the newest
        // timestamp. The nullable cast makes Max return null instead of throwing when there are no
        // failures, and in that case the status is "passed".
        var lastRunStatus = allRuns
            .Where(r => r.Status == TestRunStatus.Failed || r.Status == TestRunStatus.Error)
            .Max(r => (DateTime?)r.CreatedAt) is DateTime latestFailure && latestFailure == lastRun
            ? "failed"
            : "passed";

        // Trend calculation
        TrendIndicatorDto? trendIndicator = null;
        // A trend needs both a latest and a previous run, so a single completed run leaves Trend
        // null.
        if (totalRuns >= 2)
        {
            // latestRun is the first run found with the newest timestamp. Its cases give the
            // recent rate: for example, 9 passed of 12 is 75.0, and a run with no cases gives 0.
            var latestRun = allRuns.First(r => r.CreatedAt == lastRun);
            // The previous run is the newest one strictly older than the latest timestamp.
            var previousRun = allRuns.Where(r => r.CreatedAt < lastRun).OrderByDescending(r => r.CreatedAt).First();

            // Example: previous Failed and latest Passed gives improving, and previous Passed and
            // latest Error gives declining. Any other pair, such as two Passed or two Failed, is
            // stable.
            var direction = (previousRun.Status == TestRunStatus.Failed || previousRun.Status == TestRunStatus.Error)
                && latestRun.Status == TestRunStatus.Passed
                ? "improving"
                : (latestRun.Status == TestRunStatus.Failed || latestRun.Status == TestRunStatus.Error)
                && previousRun.Status == TestRunStatus.Passed
                    ? "declining"
                    : "stable";

            // The recent rate is the latest run's share of passed cases; the historical rate is
            // the pass rate over all completed runs.
            trendIndicator = new TrendIndicatorDto(
                RecentPassRate: latestRun.TotalCases > 0
                    ? Math.Round((double)latestRun.PassedCases / latestRun.TotalCases * 100, 1)
                    : 0,
                HistoricalPassRate: passRate,
                Direction: direction);
        }

        return new TestSuiteStatsDto(
            TestSuiteId: testSuite.PublicId,
            TestSuiteName: testSuite.Name,
            TotalRuns: totalRuns,
            PassedRuns: passedRuns,
            FailedRuns: failedRuns,
            ErrorRuns: errorRuns,
            PassRatePercent: passRate,
            AverageDurationMs: avgDurationMs,
            TotalTestCasesExecuted: totalCases,
            TotalAssertionsPassed: totalPassedCases,
            TotalAssertionsFailed: totalFailedCases,
            LastRunAt: lastRun,
            LastRunStatus: lastRunStatus,
            Trend: trendIndicator!);
    }

    /// <summary>
    /// The empty result keeps the suite's id and name, uses zero for every count and null for
    /// average duration, last run time, last status and trend.
    /// </summary>
    private static TestSuiteStatsDto CreateEmptyStats(Guid testSuitePublicId, string testSuiteName) =>
        new(testSuitePublicId, testSuiteName,
            TotalRuns: 0, PassedRuns: 0, FailedRuns: 0, ErrorRuns: 0,
            PassRatePercent: 0, AverageDurationMs: null, TotalTestCasesExecuted: 0, TotalAssertionsPassed: 0, TotalAssertionsFailed: 0,
            LastRunAt: null, LastRunStatus: null, Trend: null!);
}
