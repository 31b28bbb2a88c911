/*
 * Gathers project dashboard figures from four module databases: projects, API design, testing and
 * mock servers. The two group methods await their helpers one at a time, so each DbContext runs
 * only one operation at once, which EF Core requires. Most helpers build IQueryable subqueries,
 * such as spec ids or latest-per-group ids, and pass them into later queries, so the filtering
 * runs inside one SQL statement. Every helper returns zeros, null or an empty list when the
 * project has no matching rows.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Dashboard.Application.Queries.GetProjectDashboard;
using Qualetro.Modules.Dashboard.Contracts.Dtos;
using Qualetro.Modules.MockServer.Infrastructure.Data;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Modules.Testing.Domain.Entities;
using Qualetro.Modules.Testing.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using System.Text.RegularExpressions;

namespace Qualetro.Modules.Dashboard.Infrastructure.Handlers;

public partial class GetProjectDashboardQueryHandler
    : IQueryHandler<GetProjectDashboardQuery, ProjectDashboardDto>
{
    /// <summary>
    /// Each context reaches one module's tables, and the handler only reads from them.
    /// </summary>
    private readonly ProjectsDbContext _projectsDbContext;
    private readonly ApiDesignDbContext _apiDesignDbContext;
    private readonly TestingDbContext _testingDbContext;
    private readonly MockServerDbContext _mockServerDbContext;

    public GetProjectDashboardQueryHandler(
        ProjectsDbContext projectsDbContext,
        ApiDesignDbContext apiDesignDbContext,
        TestingDbContext testingDbContext,
        MockServerDbContext mockServerDbContext)
    {
        _projectsDbContext = projectsDbContext;
        _apiDesignDbContext = apiDesignDbContext;
        _testingDbContext = testingDbContext;
        _mockServerDbContext = mockServerDbContext;
    }

    /// <summary>
    /// Runs endpoint counts, the (Total, WithoutDocs) pair from CalculateOrphanedSchemasAsync and
    /// the recent versions in that order on the API design context, then returns them as one tuple.
    /// </summary>
    private async Task<((int Total, int Drafts) apiStats, (int Total, int WithoutDocs) versionStats, IReadOnlyList<VersionSummaryDto> versions)> GetApiDesignGroupAsync(
        long projectId, CancellationToken cancellationToken)
    {
        var endpointStats = await GetEndpointStatsAsync(projectId, cancellationToken);
        var schemaStats = await CalculateOrphanedSchemasAsync(projectId, cancellationToken);
        var recentVersions = await GetRecentVersionsAsync(projectId, cancellationToken);
        return (endpointStats, schemaStats, recentVersions);
    }

    /// <summary>
    /// Pass rate and trend are computed before the recent runs list. Each step reloads the
    /// project's suite ids.
    /// </summary>
    private async Task<((decimal PassRate, TrendDto? Trend) stats, IReadOnlyList<TestRunSummaryDto> runs)> GetTestingGroupAsync(
        long projectId, CancellationToken cancellationToken)
    {
        var testStats = await GetTestStatsAsync(projectId, cancellationToken);
        var recentRuns = await GetRecentTestRunsAsync(projectId, cancellationToken);
        return (testStats, recentRuns);
    }

    /// <summary>
    /// Only composes a query over the given spec ids. Nothing runs until the caller's CountAsync
    /// executes it.
    /// </summary>
    private IQueryable<long> GetLatestVersionIdsQuery(IQueryable<long> specIdsQuery)
        => LatestSpecVersionQueries.LatestVersionIds(_apiDesignDbContext, specIdsQuery);

    private async Task<(int Total, int Drafts)> GetEndpointStatsAsync(long projectId, CancellationToken cancellationToken)
    {
        // Left unexecuted, so it is inlined as a subquery into both counts below.
        var specIdsQuery = _apiDesignDbContext.ApiSpecifications
            .Where(s => s.ProjectId == projectId && !s.IsDeleted)
            .Select(s => s.Id);

        var latestVersionIds = GetLatestVersionIdsQuery(specIdsQuery);

        // Endpoints are counted only when they belong to a live spec and sit on that spec's latest
        // version. Endpoints with no SpecVersionId are never counted.
        var total = await _apiDesignDbContext.Endpoints.AsNoTracking()
            .CountAsync(e => specIdsQuery.Contains(e.ApiSpecificationId)
                          && e.SpecVersionId.HasValue
                          && latestVersionIds.Contains(e.SpecVersionId.Value)
                          && !e.IsDeleted, cancellationToken);

        // With no endpoints at all the draft count must also be zero, so the second query is
        // skipped.
        if (total == 0)
            return (0, 0);

        // Picks, per spec, the most recently created version whose status is Draft. Versions with
        // other statuses are ignored by this pick.
        var draftVersionIdsQuery = _apiDesignDbContext.SpecVersions
            .Where(v => specIdsQuery.Contains(v.ApiSpecificationId)
                     && v.Status == Modules.ApiDesign.Domain.Enums.VersionStatus.Draft
                     && !v.IsDeleted)
            .GroupBy(v => v.ApiSpecificationId)
            .Select(g => g.OrderByDescending(v => v.CreatedAt).First().Id);

        var drafts = await _apiDesignDbContext.Endpoints.AsNoTracking()
            .CountAsync(e => specIdsQuery.Contains(e.ApiSpecificationId)
                          && e.SpecVersionId.HasValue
                          && draftVersionIdsQuery.Contains(e.SpecVersionId.Value)
                          && !e.IsDeleted, cancellationToken);

        return (total, drafts);
    }

    private async Task<(decimal PassRate, TrendDto? Trend)> GetTestStatsAsync(long projectId, CancellationToken cancellationToken)
    {
        // Materialised as a list so Contains becomes a SQL IN over these ids in both run queries.
        var testSuiteIds = await _testingDbContext.TestSuites.AsNoTracking()
            .Where(ts => ts.ProjectId == projectId && !ts.IsDeleted)
            .Select(ts => ts.Id)
            .ToListAsync(cancellationToken);

        // A project without suites has no pass rate and no trend.
        if (testSuiteIds.Count == 0)
            return (0m, null);

        // One DB query gets latest completed run per suite.
        var latestRuns = await _testingDbContext.TestRuns.AsNoTracking()
            .Where(r => testSuiteIds.Contains(r.TestSuiteId)
                     && !r.IsDeleted
                     && (r.Status == TestRunStatus.Passed || r.Status == TestRunStatus.Failed))
            .GroupBy(r => r.TestSuiteId)
            .Select(g => g.OrderByDescending(r => r.StartedAt).First())
            .ToListAsync(cancellationToken);

        // Suites exist but none has a Passed or Failed run yet.
        if (latestRuns.Count == 0)
            return (0m, null);

        // Sums the cases across the latest run of each suite, so larger suites weigh more. For
        // example, runs of 8/10 and 1/10 give 9/20.
        var totalCases = latestRuns.Sum(r => r.TotalCases);
        var passedCases = latestRuns.Sum(r => r.PassedCases);

        // The decimal cast avoids integer division. 9/20 gives 45.0, and 2/3 gives 66.7 after
        // rounding to one place.
        var passRate = totalCases > 0
            ? Math.Round((decimal)passedCases / totalCases * 100, 1)
            : 0m;

        // Trend: compare pass rate of runs this week vs last week.
        var trend = await CalculateTestTrendAsync(testSuiteIds, cancellationToken);

        return (passRate, trend);
    }

    /// <summary>
    /// Compares pass rates over all completed runs in two rolling seven-day windows, not only the
    /// latest run per suite.
    /// </summary>
    private async Task<TrendDto?> CalculateTestTrendAsync(
        List<long> testSuiteIds, CancellationToken cancellationToken)
    {
        // Windows are measured back from the current UTC time. A run finishing exactly at weekAgo
        // falls in the current window only, because the previous window's upper bound is
        // exclusive.
        var now = DateTime.UtcNow;
        var weekAgo = now.AddDays(-7);
        var twoWeeksAgo = now.AddDays(-14);

        // Runs with a null CompletedAt fail the comparison and fall into neither window.
        var currentWeekRuns = await _testingDbContext.TestRuns.AsNoTracking()
            .Where(r => testSuiteIds.Contains(r.TestSuiteId)
                     && !r.IsDeleted
                     && (r.Status == TestRunStatus.Passed || r.Status == TestRunStatus.Failed)
                     && r.CompletedAt >= weekAgo)
            .ToListAsync(cancellationToken);

        var previousWeekRuns = await _testingDbContext.TestRuns.AsNoTracking()
            .Where(r => testSuiteIds.Contains(r.TestSuiteId)
                     && !r.IsDeleted
                     && (r.Status == TestRunStatus.Passed || r.Status == TestRunStatus.Failed)
                     && r.CompletedAt >= twoWeeksAgo && r.CompletedAt < weekAgo)
            .ToListAsync(cancellationToken);

        if (currentWeekRuns.Count == 0 || previousWeekRuns.Count == 0)
            return null; // Not enough data

        // Both rates stay unrounded here. Rounding is applied only to the reported change.
        var currentWeekRate = CalculatePassRateFromRuns(currentWeekRuns);
        var previousWeekRate = CalculatePassRateFromRuns(previousWeekRuns);
        var change = currentWeekRate - previousWeekRate;

        // Differences under one percentage point are hidden. 80 against 79.5 returns null, while
        // 80 against 75 yields 5.0 with "up".
        if (Math.Abs(change) < 1)
            return null; // Change too small, don't show trend

        // The magnitude is always positive. The direction is carried only by the "up" or "down"
        // string, and a change of exactly zero cannot reach here.
        return new TrendDto(
            Math.Abs(Math.Round(change, 1)),
            change > 0 ? "up" : "down",
            "vs last week");
    }

    /// <summary>
    /// Returns an unrounded percentage in the range 0 to 100 when PassedCases never exceeds
    /// TotalCases.
    /// </summary>
    private static decimal CalculatePassRateFromRuns(List<Modules.Testing.Domain.Entities.TestRun> runs)
    {
        if (runs.Count == 0)
            return 0m;

        var totalCases = runs.Sum(r => r.TotalCases);
        var passedCases = runs.Sum(r => r.PassedCases);

        // Guards the division when every run reports zero cases.
        if (totalCases <= 0)
            return 0m;

        return (decimal)passedCases / totalCases * 100;
    }

    /// <summary>
    /// Counts non-deleted rules across the project's non-deleted servers within the given
    /// organization.
    /// </summary>
    private async Task<(int MockRulesCount, bool HasMockActivity)> GetMockStatsAsync(
        long projectId, long organizationId, CancellationToken cancellationToken)
    {
        var rulesCounts = await _mockServerDbContext.MockServers.AsNoTracking()
            .Where(m => m.ProjectId == projectId && m.OrganizationId == organizationId && !m.IsDeleted)
            .Select(m => m.Rules.Count(r => !r.IsDeleted))
            .ToListAsync(cancellationToken);

        // HasMockActivity is true whenever at least one server matches, even if all of its rules
        // are deleted.
        return (rulesCounts.Sum(), rulesCounts.Count > 0);
    }

    private async Task<IReadOnlyList<EnvironmentStatusDto>> GetEnvironmentStatusesAsync(
        long projectId, CancellationToken cancellationToken)
    {
        // Sorted by name here. The final list keeps this order.
        var environments = await _projectsDbContext.Environments.AsNoTracking()
            .Where(e => e.ProjectId == projectId)
            .OrderBy(e => e.Name)
            .ToListAsync(cancellationToken);

        // Returning early skips the variable query, which would have an empty IN list.
        if (environments.Count == 0)
            return [];

        var envIds = environments.Select(e => e.Id).ToList();

        // A single grouped query counts variables for all environments. Environments with no
        // variables produce no row.
        var variableCountsData = await _projectsDbContext.EnvironmentVariables.AsNoTracking()
            .Where(v => envIds.Contains(v.EnvironmentId))
            .GroupBy(v => v.EnvironmentId)
            .Select(g => new { EnvironmentId = g.Key, Count = g.Count() })
            .ToListAsync(cancellationToken);

        var variableCounts = variableCountsData.ToDictionary(x => x.EnvironmentId, x => x.Count);

        return environments.Select(env =>
        {
            // A missing row means zero variables, which also sets the configured flag below to
            // false.
            var variablesCount = variableCounts.GetValueOrDefault(env.Id, 0);
            // The enum type is sent as lowercase text, and the boolean is true only when at least
            // one variable exists.
            return new EnvironmentStatusDto(
                env.PublicId,
                env.Name,
                env.Type.ToString().ToLowerInvariant(),
                variablesCount,
                variablesCount > 0,
                env.IsReadOnly);
        }).ToList();
    }

    private async Task<IReadOnlyList<TestRunSummaryDto>> GetRecentTestRunsAsync(
        long projectId, CancellationToken cancellationToken)
    {
        // No empty check here: an empty list gives an IN over nothing, and the method returns an
        // empty list.
        var testSuiteIds = await _testingDbContext.TestSuites.AsNoTracking()
            .Where(ts => ts.ProjectId == projectId && !ts.IsDeleted)
            .Select(ts => ts.Id)
            .ToListAsync(cancellationToken);

        // One DB query: GROUP BY suite + pick latest run per suite.
        // Returns exactly N rows (one per active test suite).
        // The group yields only the run id (EF Core cannot project after the per-group First()).
        var latestRunIds = _testingDbContext.TestRuns
            .Where(r => testSuiteIds.Contains(r.TestSuiteId)
                     && (r.Status == TestRunStatus.Passed || r.Status == TestRunStatus.Failed))
            .GroupBy(r => r.TestSuiteId)
            .Select(g => g.OrderByDescending(r => r.CompletedAt).First().Id);

        // The suite name comes through the TestSuite navigation as a join. No OrderBy is applied,
        // so the rows come back in whatever order the database returns them.
        var runs = await _testingDbContext.TestRuns.AsNoTracking()
            .Where(r => latestRunIds.Contains(r.Id))
            .Select(r => new { r.PublicId, r.TestSuite.Name, r.Status, CompletedAt = r.CompletedAt ?? r.StartedAt, r.PassedCases, r.FailedCases, r.TotalCases })
            .ToListAsync(cancellationToken);

        // Status enum names are lowercased to match the other dashboard strings.
        return runs.Select(r => new TestRunSummaryDto(
            r.PublicId,
            r.Name,
            r.Status.ToString().ToLowerInvariant(),
            r.CompletedAt,
            r.PassedCases,
            r.FailedCases,
            r.TotalCases)).ToList();
    }

    private async Task<IReadOnlyList<VersionSummaryDto>> GetRecentVersionsAsync(
        long projectId, CancellationToken cancellationToken)
    {
        // Latest version per specification via IQueryable group + First.
        // EF Core cannot translate ordering and projecting after the per-group First(), so the
        // group yields only the id and the rows are read by id.
        var latestVersionIds = _apiDesignDbContext.SpecVersions
            .Where(v => _apiDesignDbContext.ApiSpecifications
                .Any(s => s.ProjectId == projectId && s.Id == v.ApiSpecificationId && !s.IsDeleted)
                        && !v.IsDeleted)
            .GroupBy(v => v.ApiSpecificationId)
            .Select(g => g.OrderByDescending(v => v.CreatedAt).First().Id);

        // Of the latest version per live spec, the five most recently created are kept, newest
        // first.
        var latestVersions = await _apiDesignDbContext.SpecVersions.AsNoTracking()
            .Where(v => latestVersionIds.Contains(v.Id))
            .OrderByDescending(v => v.CreatedAt)
            .Take(5)
            .Select(v => new { v.VersionNumber, v.Status, v.PublishedAt, v.Changelog })
            .ToListAsync(cancellationToken);

        // PublishedAt is passed through as stored and may be empty for versions that were never
        // published.
        return latestVersions.Select(v => new VersionSummaryDto(
            v.VersionNumber,
            v.Status.ToString().ToLowerInvariant(),
            v.PublishedAt,
            v.Changelog)).ToList();
    }
}
