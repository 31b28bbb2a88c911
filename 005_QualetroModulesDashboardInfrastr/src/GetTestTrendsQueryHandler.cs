/*
 * Builds a day-by-day series of completed test-run results over a trailing window for one
 * organization, optionally narrowed to a single project. The handler resolves the window, reads
 * matching project ids from the projects context, then suite ids and per-day run counts from the
 * testing context, and emits one entry per calendar day so days without runs appear as zeros. When
 * no project matches, it returns the zero-filled series without querying the testing context.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Dashboard.Application.Queries.GetTestTrends;
using Qualetro.Modules.Dashboard.Contracts.Dtos;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Modules.Testing.Infrastructure.Data;
using Qualetro.Modules.Testing.Domain.Entities;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Dashboard.Infrastructure.Handlers;

/// <summary>
/// Handler for getting test trends query data.
/// </summary>
public class GetTestTrendsQueryHandler : IQueryHandler<GetTestTrendsQuery, IReadOnlyList<TestTrendDataDto>>
{
    private readonly ProjectsDbContext _projectsDbContext;
    private readonly TestingDbContext _testingDbContext;

    public GetTestTrendsQueryHandler(
        ProjectsDbContext projectsDbContext,
        TestingDbContext testingDbContext)
    {
        _projectsDbContext = projectsDbContext;
        _testingDbContext = testingDbContext;
    }

    public async Task<IReadOnlyList<TestTrendDataDto>> Handle(
        GetTestTrendsQuery request,
        CancellationToken cancellationToken)
    {
        // The window ends now and reaches back over the period: "7d", "30d" or "90d" (anything
        // else counts as 30 days).
        var (startDate, endDate) = ResolvePeriod(request.Period);

        // Get project IDs for the organization, or only the requested project
        var projectIds = await _projectsDbContext.Projects
            .Where(p => p.OrganizationId == request.OrganizationId
                && (request.ProjectPublicId == null || p.PublicId == request.ProjectPublicId))
            .Select(p => p.Id)
            .ToListAsync(cancellationToken);

        if (projectIds.Count == 0)
        {
            // No projects means no runs can match, so the zero series is returned directly.
            return GenerateEmptyTrendData(startDate, endDate);
        }

        // Get test suite IDs for these projects
        var testSuiteIds = await _testingDbContext.TestSuites
            .Where(ts => projectIds.Contains(ts.ProjectId))
            .Select(ts => ts.Id)
            .ToListAsync(cancellationToken);

        // Query test trends from test runs joined with test suites
        var completedStatuses = new[] { TestRunStatus.Passed, TestRunStatus.Failed };

        // Only Passed and Failed runs completed inside the inclusive window count, grouped by
        // calendar date of CompletedAt; each run counts as one case, so TotalCases equals
        // TotalRuns and PassedCases equals Passed.
        var trendRows = await _testingDbContext.TestRuns
            .Where(tr => testSuiteIds.Contains(tr.TestSuiteId) &&
                         tr.CompletedAt >= startDate &&
                         tr.CompletedAt <= endDate &&
                         completedStatuses.Contains(tr.Status))
            .GroupBy(tr => tr.CompletedAt!.Value.Date)
            .Select(g => new
            {
                Date = g.Key,
                TotalRuns = g.Count(),
                Passed = g.Count(tr => tr.Status == TestRunStatus.Passed),
                Failed = g.Count(tr => tr.Status != TestRunStatus.Passed),
                TotalCases = g.Count(),
                PassedCases = g.Count(tr => tr.Status == TestRunStatus.Passed)
            })
            .ToListAsync(cancellationToken);

        // Keys become DateOnly so the day loop below can look them up by calendar day.
        var trendsByDate = trendRows.ToDictionary(
            g => DateOnly.FromDateTime(g.Date),
            g => new DailyStats(g.TotalRuns, g.Passed, g.Failed, g.TotalCases, g.PassedCases));

        // Generate all dates in range and left join with actual data
        var result = new List<TestTrendDataDto>();
        // Starting at midnight of the start day keeps runs from the partial first day; with "7d"
        // the inclusive loop yields eight entries.
        for (var date = startDate.Date; date <= endDate.Date; date = date.AddDays(1))
        {
            var day = DateOnly.FromDateTime(date);
            if (!trendsByDate.TryGetValue(day, out var trend))
            {
                result.Add(new TestTrendDataDto(day, 0m, 0, 0, 0));
                continue;
            }

            // The zero guard avoids division by zero; for example 2 passed of 3 gives 66.666…,
            // rounded below to 66.7.
            decimal successRate = trend.TotalCases > 0
                ? (decimal)trend.PassedCases / trend.TotalCases * 100m
                : 0m;

            // The DTO receives the case total, not the run total.
            result.Add(new TestTrendDataDto(
                day,
                Math.Round(successRate, 1),
                trend.TotalCases,
                trend.Passed,
                trend.Failed));
        }

        return result;
    }

    private static IReadOnlyList<TestTrendDataDto> GenerateEmptyTrendData(DateTime startDate, DateTime endDate)
    {
        var result = new List<TestTrendDataDto>();
        // Steps from the unrounded start; both ends share one time of day, so this yields as many
        // entries as the main loop.
        for (var date = startDate; date <= endDate; date = date.AddDays(1))
        {
            result.Add(new TestTrendDataDto(DateOnly.FromDateTime(date), 0m, 0, 0, 0));
        }
        return result;
    }

    private static (DateTime Start, DateTime End) ResolvePeriod(string period)
    {
        var now = DateTime.UtcNow;
        // Matching is exact, so "7D" or a null period falls through to 30 days.
        var days = period switch
        {
            "7d" => 7,
            "90d" => 90,
            _ => 30
        };
        return (now.AddDays(-days), now);
    }

    /// <summary>
    /// Per-day counts read from the grouped query, keyed by day in the lookup above.
    /// </summary>
    private record DailyStats(int TotalRuns, int Passed, int Failed, int TotalCases, int PassedCases);
}
