/*
 * Builds dashboard statistics for one organization by reading from the projects, API design,
 * testing and mock server databases. Handle first loads the organization's non-deleted project ids
 * and then the spec and test suite ids under them, all in one scope. If there are no projects it
 * returns all-zero stats with no trends. Otherwise it runs three calculations concurrently, each
 * in its own DI scope: core counts, an API spec trend and a test pass rate trend. Each trend
 * compares a current window with the equally long window just before it, and the period's label is
 * set on the trends afterwards.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Domain.Enums;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Dashboard.Application.Queries.GetDashboardStats;
using Qualetro.Modules.Dashboard.Contracts.Dtos;
using Qualetro.Modules.MockServer.Domain.Entities;
using Qualetro.Modules.MockServer.Infrastructure.Data;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Modules.Testing.Domain.Entities;
using Qualetro.Modules.Testing.Infrastructure.Data;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Dashboard.Infrastructure.Handlers;

public class GetDashboardStatsQueryHandler : IQueryHandler<GetDashboardStatsQuery, DashboardStatsDto>
{
    /// <summary>
    /// Creates fresh scopes so each concurrent query resolves its own DbContext instances, because
    /// a single DbContext does not support parallel operations.
    /// </summary>
    private readonly IServiceScopeFactory _scopeFactory;

    public GetDashboardStatsQueryHandler(IServiceScopeFactory scopeFactory)
    {
        _scopeFactory = scopeFactory;
    }

    public async Task<DashboardStatsDto> Handle(
        GetDashboardStatsQuery request,
        CancellationToken cancellationToken)
    {
        // The bounds are computed once from UtcNow, so both trend queries use exactly the same
        // windows.
        var (currentPeriodStart, previousPeriodStart, previousPeriodEnd, trendLabel) =
            CalculatePeriodBounds(request.Period);

        // These lists are declared outside the scope so they outlive it and can be captured by the
        // concurrent lambdas below.
        List<long> projectIds;
        List<long> specIds;
        List<long> testSuiteIds;

        using (var scope = _scopeFactory.CreateScope())
        {
            var projectsDb = scope.ServiceProvider.GetRequiredService<ProjectsDbContext>();
            var apiDesignDb = scope.ServiceProvider.GetRequiredService<ApiDesignDbContext>();
            var testingDb = scope.ServiceProvider.GetRequiredService<TestingDbContext>();

            projectIds = await projectsDb.Projects
                .AsNoTracking()
                .Where(p => p.OrganizationId == request.OrganizationId && !p.IsDeleted)
                .Select(p => p.Id)
                .ToListAsync(cancellationToken);

            // Returning early skips every later query; the empty result has null trends, the same
            // as when neither window has data.
            if (projectIds.Count == 0)
            {
                return CreateEmptyStats();
            }

            // Spec ids feed the endpoint and published version counts. The spec trend filters by
            // projectIds itself so that it can apply its date window.
            specIds = await apiDesignDb.ApiSpecifications
                .AsNoTracking()
                .Where(s => projectIds.Contains(s.ProjectId) && !s.IsDeleted)
                .Select(s => s.Id)
                .ToListAsync(cancellationToken);

            testSuiteIds = await testingDb.TestSuites
                .AsNoTracking()
                .Where(ts => projectIds.Contains(ts.ProjectId) && !ts.IsDeleted)
                .Select(ts => ts.Id)
                .ToListAsync(cancellationToken);
        }

        // Each task gets its own scope through RunInScopeAsync, so no DbContext is shared between
        // overlapping operations.
        var coreStatsTask = RunInScopeAsync(sp =>
        {
            var apiDesignDb = sp.GetRequiredService<ApiDesignDbContext>();
            var testingDb = sp.GetRequiredService<TestingDbContext>();
            var mockServerDb = sp.GetRequiredService<MockServerDbContext>();
            return GetCoreStatsAsync(apiDesignDb, testingDb, mockServerDb,
                specIds, testSuiteIds, request.OrganizationId, cancellationToken);
        });

        var apiSpecsTrendTask = RunInScopeAsync(sp =>
        {
            var apiDesignDb = sp.GetRequiredService<ApiDesignDbContext>();
            return CalculateApiSpecsTrendAsync(apiDesignDb, projectIds,
                currentPeriodStart, previousPeriodStart, previousPeriodEnd,
                cancellationToken);
        });

        var testPassRateTrendTask = RunInScopeAsync(sp =>
        {
            var testingDb = sp.GetRequiredService<TestingDbContext>();
            return CalculateTestPassRateTrendAsync(testingDb, testSuiteIds,
                currentPeriodStart, previousPeriodStart, previousPeriodEnd,
                cancellationToken);
        });

        // If any task faults, WhenAll throws and no result is built. Otherwise the awaits below
        // only unwrap tasks that have already completed.
        await Task.WhenAll(coreStatsTask, apiSpecsTrendTask, testPassRateTrendTask);

        var stats = await coreStatsTask;
        var apiSpecsTrend = await apiSpecsTrendTask;
        var testPassRateTrend = await testPassRateTrendTask;

        // The trend methods return an empty label, and the label comes from the period; for
        // example, "30d" gives "vs last month". The with expression produces a modified copy.
        if (apiSpecsTrend is not null)
            apiSpecsTrend = apiSpecsTrend with { Label = trendLabel };
        if (testPassRateTrend is not null)
            testPassRateTrend = testPassRateTrend with { Label = trendLabel };

        return new DashboardStatsDto(
            stats.TotalApiSpecs,
            stats.TotalEndpoints,
            stats.TotalTests,
            stats.FailingTests,
            stats.TestPassRate,
            stats.ActiveMockServers,
            stats.PublishedVersions,
            apiSpecsTrend,
            testPassRateTrend);
    }

    /// <summary>
    /// The scope, and the contexts resolved from it, are disposed only after the awaited work
    /// finishes. Returning the task without awaiting it would dispose them while the query is still
    /// running.
    /// </summary>
    private async Task<T> RunInScopeAsync<T>(Func<IServiceProvider, Task<T>> work)
    {
        using var scope = _scopeFactory.CreateScope();
        return await work(scope.ServiceProvider);
    }

    /// <summary>
    /// Runs its queries one after another on the given contexts. A query is skipped when its id
    /// list is empty, and that count stays zero.
    /// </summary>
    private static async Task<CoreStats> GetCoreStatsAsync(
        ApiDesignDbContext apiDesignDb,
        TestingDbContext testingDb,
        MockServerDbContext mockServerDb,
        List<long> specIds,
        List<long> testSuiteIds,
        long organizationId,
        CancellationToken cancellationToken)
    {
        var totalApiSpecs = specIds.Count;

        // Only non-deleted endpoints whose BranchId is null are counted.
        var totalEndpoints = specIds.Count > 0
            ? await apiDesignDb.Endpoints
                .AsNoTracking()
                .CountAsync(e => specIds.Contains(e.ApiSpecificationId) && !e.IsDeleted && e.BranchId == null, cancellationToken)
            : 0;

        var totalTests = testSuiteIds.Count > 0
            ? await testingDb.TestCases
                .AsNoTracking()
                .CountAsync(tc => testSuiteIds.Contains(tc.TestSuiteId) && !tc.IsDeleted, cancellationToken)
            : 0;

        var failingTests = 0;
        var testPassRate = 0m;

        if (testSuiteIds.Count > 0)
        {
            // For each suite this picks the run with the latest StartedAt and projects only the
            // counters used below. Suites with no non-deleted run contribute nothing.
            var latestRunPerSuite = await testingDb.TestRuns
                .AsNoTracking()
                .Where(r => testSuiteIds.Contains(r.TestSuiteId) && !r.IsDeleted)
                .GroupBy(r => r.TestSuiteId)
                .Select(g => g.OrderByDescending(r => r.StartedAt).Select(r => new LatestRunCounters(r.Status, r.FailedCases, r.TotalCases, r.PassedCases)).First())
                .ToListAsync(cancellationToken);

            // FailingTests sums FailedCases only from suites whose latest run has the Failed
            // status; latest runs in any other status add nothing.
            var failedRuns = latestRunPerSuite.Where(r => r.Status == TestRunStatus.Failed);
            failingTests = failedRuns.Sum(r => r.FailedCases);

            // Latest runs in statuses other than Passed or Failed are left out of the pass rate.
            // For example, latest runs of Passed 8/10 and Failed 5/10 give 13/20, which is 65.0.
            var completedRuns = latestRunPerSuite
                .Where(r => r.Status == TestRunStatus.Passed || r.Status == TestRunStatus.Failed);
            var completedRunsList = completedRuns.ToList();
            if (completedRunsList.Count > 0)
            {
                var totalCasesInCompletedRuns = completedRunsList.Sum(r => r.TotalCases);
                var passedCasesInCompletedRuns = completedRunsList.Sum(r => r.PassedCases);

                // The result is rounded to one decimal place; zero total cases yields 0 instead of
                // dividing by zero.
                testPassRate = totalCasesInCompletedRuns > 0
                    ? Math.Round((decimal)passedCasesInCompletedRuns / totalCasesInCompletedRuns * 100, 1)
                    : 0;
            }
        }

        // This count filters by organization id, not by spec or suite ids, so it runs even when
        // both id lists are empty.
        var activeMockServers = await mockServerDb.MockServers
            .AsNoTracking()
            .CountAsync(m => m.OrganizationId == organizationId && m.IsActive && !m.IsDeleted, cancellationToken);

        var publishedVersions = specIds.Count > 0
            ? await apiDesignDb.SpecVersions
                .AsNoTracking()
                .CountAsync(v => specIds.Contains(v.ApiSpecificationId) && v.Status == VersionStatus.Published && !v.IsDeleted, cancellationToken)
            : 0;

        return new CoreStats(
            totalApiSpecs,
            totalEndpoints,
            totalTests,
            failingTests,
            testPassRate,
            activeMockServers,
            publishedVersions);
    }

    /// <summary>
    /// Carries the headline counts from GetCoreStatsAsync back to Handle.
    /// </summary>
    private record CoreStats(
        int TotalApiSpecs,
        int TotalEndpoints,
        int TotalTests,
        int FailingTests,
        decimal TestPassRate,
        int ActiveMockServers,
        int PublishedVersions);

    /// <summary>
    /// Holds only the latest-run fields needed for the failing count and the pass rate.
    /// </summary>
    private sealed record LatestRunCounters(TestRunStatus Status, int FailedCases, int TotalCases, int PassedCases);

    /// <summary>
    /// The current window has no upper bound, so it runs up to now, while the previous window is
    /// [previousPeriodStart, previousPeriodEnd). Specs deleted since then are excluded from both
    /// counts. For example, 5 current and 3 previous give value 2 and "up", 3 and 3 give 0 and
    /// "neutral", and 0 and 0 give null.
    /// </summary>
    private static async Task<TrendDto?> CalculateApiSpecsTrendAsync(
        ApiDesignDbContext apiDesignDb,
        List<long> projectIds,
        DateTime currentPeriodStart,
        DateTime previousPeriodStart,
        DateTime previousPeriodEnd,
        CancellationToken cancellationToken)
    {
        var currentCount = await apiDesignDb.ApiSpecifications
            .AsNoTracking()
            .CountAsync(s => projectIds.Contains(s.ProjectId) &&
                            !s.IsDeleted &&
                            s.CreatedAt >= currentPeriodStart,
                cancellationToken);

        var previousCount = await apiDesignDb.ApiSpecifications
            .AsNoTracking()
            .CountAsync(s => projectIds.Contains(s.ProjectId) &&
                            !s.IsDeleted &&
                            s.CreatedAt >= previousPeriodStart &&
                            s.CreatedAt < previousPeriodEnd,
                cancellationToken);

        if (previousCount == 0 && currentCount == 0)
            return null;

        var difference = currentCount - previousCount;
        var direction = difference > 0 ? "up" :
                       difference < 0 ? "down" : "neutral";

        return new TrendDto(
            Math.Abs(difference),
            direction,
            string.Empty);
    }

    /// <summary>
    /// Pools every completed run in each window rather than taking only each suite's latest run,
    /// and this rate is not rounded. For example, a current 90/100 (90) against a previous 40/50
    /// (80) gives value 10 and "up".
    /// </summary>
    private static async Task<TrendDto?> CalculateTestPassRateTrendAsync(
        TestingDbContext testingDb,
        List<long> testSuiteIds,
        DateTime currentPeriodStart,
        DateTime previousPeriodStart,
        DateTime previousPeriodEnd,
        CancellationToken cancellationToken)
    {
        // EF Core translates Contains on this local array into an SQL IN over the two statuses.
        var completedStatuses = new[] { TestRunStatus.Passed, TestRunStatus.Failed };

        // Both queries are only composed here. They execute in AggregateRunsAsync, one after the
        // other, on the same context.
        var currentPeriodRuns = testingDb.TestRuns
            .AsNoTracking()
            .Where(r => testSuiteIds.Contains(r.TestSuiteId) &&
                       !r.IsDeleted &&
                       completedStatuses.Contains(r.Status) &&
                       r.StartedAt >= currentPeriodStart);

        var previousPeriodRuns = testingDb.TestRuns
            .AsNoTracking()
            .Where(r => testSuiteIds.Contains(r.TestSuiteId) &&
                       !r.IsDeleted &&
                       completedStatuses.Contains(r.Status) &&
                       r.StartedAt >= previousPeriodStart &&
                       r.StartedAt < previousPeriodEnd);

        var currentAggregate = await AggregateRunsAsync(currentPeriodRuns, cancellationToken);
        var previousAggregate = await AggregateRunsAsync(previousPeriodRuns, cancellationToken);

        if (previousAggregate.Runs == 0 && currentAggregate.Runs == 0)
            return null;

        var currentRate = CalculatePassRate(currentAggregate);
        var previousRate = CalculatePassRate(previousAggregate);

        var rateDiff = currentRate - previousRate;
        var direction = rateDiff > 0 ? "up" :
                       rateDiff < 0 ? "down" : "neutral";

        return new TrendDto(
            Math.Abs(rateDiff),
            direction,
            string.Empty);
    }

    /// <summary>
    /// Grouping by a constant returns the run count and both sums in a single query. An empty set
    /// produces no group, so FirstOrDefaultAsync yields null and the fallback supplies zeros.
    /// </summary>
    private static async Task<TestRunAggregate> AggregateRunsAsync(
        IQueryable<TestRun> runs,
        CancellationToken cancellationToken)
    {
        return await runs
            .GroupBy(_ => 1)
            .Select(g => new TestRunAggregate(
                g.Count(),
                g.Sum(r => r.TotalCases),
                g.Sum(r => r.PassedCases)))
            .FirstOrDefaultAsync(cancellationToken)
            ?? new TestRunAggregate(0, 0, 0);
    }

    /// <summary>
    /// A window with no runs or zero total cases counts as 0 percent. Against an empty previous
    /// window, any current pass rate above 0 therefore reads as "up".
    /// </summary>
    private static decimal CalculatePassRate(TestRunAggregate aggregate)
    {
        if (aggregate.Runs == 0)
            return 0;

        return aggregate.TotalCases > 0
            ? (decimal)aggregate.PassedCases / aggregate.TotalCases * 100
            : 0;
    }

    private sealed record TestRunAggregate(int Runs, int TotalCases, int PassedCases);

    /// <summary>
    /// The previous window ends where the current one starts and has the same length. For example,
    /// "7d" gives a current window from now-7d and a previous window from now-14d to now-7d. Any
    /// other value, including null, falls back to the 30-day windows.
    /// </summary>
    private static (DateTime currentStart, DateTime previousStart, DateTime previousEnd, string label)
        CalculatePeriodBounds(string period)
    {
        var now = DateTime.UtcNow;

        return period switch
        {
            "7d" => (now.AddDays(-7), now.AddDays(-14), now.AddDays(-7), "vs last week"),
            "30d" => (now.AddDays(-30), now.AddDays(-60), now.AddDays(-30), "vs last month"),
            "90d" => (now.AddDays(-90), now.AddDays(-180), now.AddDays(-90), "vs last 90 days"),
            _ => (now.AddDays(-30), now.AddDays(-60), now.AddDays(-30), "vs last month")
        };
    }

    /// <summary>
    /// Used when the organization has no non-deleted projects; both trends are null.
    /// </summary>
    private static DashboardStatsDto CreateEmptyStats()
    {
        return new DashboardStatsDto(
            TotalApiSpecs: 0,
            TotalEndpoints: 0,
            TotalTests: 0,
            FailingTests: 0,
            TestPassRate: 0,
            ActiveMockServers: 0,
            PublishedVersions: 0,
            null,
            null);
    }
}
