/*
 * Builds one project's dashboard by reading several module databases in turn and folding the
 * results into a single DTO. The handler first confirms the project exists and is not
 * soft-deleted. It then runs private query methods for resource counts, recent endpoints,
 * environments, a recent test-run summary, the weakest endpoints by health checks and the latest
 * spec versions. Each method returns plain lists or tuples, which the handler maps into the
 * health, recent-endpoint and task sections of the result. Each call starts only after the
 * previous one has completed, because the methods share the injected contexts.
 */
using System.Linq.Expressions;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Domain.Enums;
using Qualetro.Modules.ApiDesign.Infrastructure.Persistence;
using Qualetro.Modules.Dashboard.Application.Queries.GetProjectDashboard;
using Qualetro.Modules.Dashboard.Contracts.Dtos;
using Qualetro.Modules.Documentation.Domain.Entities;
using Qualetro.Modules.Documentation.Infrastructure.Persistence;
using Qualetro.Modules.Identity.Domain.Entities;
using Qualetro.Modules.Identity.Infrastructure.Persistence;
using Qualetro.Modules.MockServer.Domain.Entities;
using Qualetro.Modules.MockServer.Domain.Enums;
using Qualetro.Modules.MockServer.Infrastructure.Persistence;
using Qualetro.Modules.Monitoring.Domain.Entities;
using Qualetro.Modules.Monitoring.Infrastructure.Persistence;
using Qualetro.Modules.Projects.Domain.Entities;
using Qualetro.Modules.Projects.Domain.Enums;
using Qualetro.Modules.Projects.Infrastructure.Persistence;
using Qualetro.Modules.Security.Domain.Entities;
using Qualetro.Modules.Security.Domain.Enums;
using Qualetro.Modules.Security.Infrastructure.Persistence;
using Qualetro.Modules.Testing.Domain.Entities;
using Qualetro.Modules.Testing.Infrastructure.Persistence;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Dashboard.Infrastructure.Handlers;

/// <summary>
/// Every module's context arrives through the primary constructor and is used only for reads,
/// mostly with AsNoTracking, so no entity is ever attached or saved here.
/// </summary>
public class GetProjectDashboardQueryHandler(
    ProjectsDbContext projectsDbContext,
    ApiDesignDbContext apiDesignDbContext,
    DocumentationDbContext documentationDbContext,
    TestingDbContext testingDbContext,
    MockServerDbContext mockServerDbContext,
    MonitoringDbContext monitoringDbContext,
    SecurityDbContext securityDbContext,
    IdentityDbContext identityDbContext)
    : IQueryHandler<GetProjectDashboardQuery, ProjectDashboardDto>
{
    /// <summary>
    /// Returns the whole dashboard for request.ProjectId or throws KeyNotFoundException when the
    /// project is missing or soft-deleted; no partial result is produced in that case.
    /// </summary>
    public async Task<ProjectDashboardDto> Handle(GetProjectDashboardQuery request, CancellationToken cancellationToken)
    {
        // The same id filters every module query, and each one also drops soft-deleted rows on its
        // own rather than relying on the project check.
        var projectId = request.ProjectId;

        // Resolve the project to get PublicId and Name (for filtering per-project environments)
        var project = await projectsDbContext.Projects
            .AsNoTracking()
            .Where(p => p.Id == projectId && !p.IsDeleted)
            .Select(p => new { p.PublicId, p.Name })
            .FirstOrDefaultAsync(cancellationToken)
            ?? throw new KeyNotFoundException($"Project {projectId} not found");

        // 1. Project Health — run the pipelines one after another, since several share a context.

        var specIdsQuery = projectsDbContext.Projects
            .Where(p => p.Id == projectId && !p.IsDeleted)
            .SelectMany(p => p.ApiSpecifications
                .Where(s => !s.IsDeleted)
                .Select(s => s.Id));

        // The tuple carries the four headline counts; its EnvironmentCount uses the same filter as
        // the environment list loaded below, so both should agree.
        var healthTask = CountActiveProjectResourcesAsync(request.ProjectId, cancellationToken);
        await healthTask;
        // specIdsQuery stays an IQueryable here and is composed into the endpoint query as a
        // subquery rather than being loaded first.
        var recentEndpointsTask = GetRecentEndpointsAsync(specIdsQuery, cancellationToken);
        await recentEndpointsTask;
        var environmentsTask = identityDbContext.Environments
            .AsNoTracking()
            .Where(e => e.ProjectId == projectId && !e.IsDeleted)
            .ToListAsync(cancellationToken);
        await environmentsTask;
        var testSummaryTask = GetTestSummaryAsync(projectId, cancellationToken);
        await testSummaryTask;
        var topEndpointsTask = GetApiFirstTopEndpointsAsync(projectId, cancellationToken);
        await topEndpointsTask;
        // This call is started last and is left unawaited until Task.WhenAll below, which is the
        // first point that waits for it.
        var recentVersionsTask = GetRecentVersionsAsync(projectId, cancellationToken);

        // Each pipeline is awaited before the next starts, so no single context is ever used by two
        // operations at once. The pipelines do share contexts: the health counts, the
        // recent endpoints and the top endpoints all use the projects, monitoring or documentation
        // contexts. An EF Core DbContext does not support concurrent
        // operations, so keep this ordering when moving queries between pipelines.
        await Task.WhenAll(
            healthTask,
            recentEndpointsTask,
            environmentsTask,
            testSummaryTask,
            topEndpointsTask,
            recentVersionsTask);

        // By this point every task has completed, so these awaits only unwrap results or rethrow a
        // stored exception.
        var health = await healthTask;
        var recentEndpoints = await recentEndpointsTask;
        var environments = await environmentsTask;
        var testSummary = await testSummaryTask;
        var topEndpoints = await topEndpointsTask;
        var recentVersions = await recentVersionsTask;

        // Test totals come from at most five recent runs, not from all runs of the project, so
        // TotalRuns never exceeds five.
        var projectHealth = new ProjectHealthDto(
            health.EndpointCount,
            health.TestSuiteCount,
            health.MonitoringSuiteCount,
            health.EnvironmentCount,
            testSummary.TotalRuns,
            testSummary.TotalPassed,
            testSummary.TotalFailed,
            topEndpoints,
            recentVersions);

        // 5. Environments
        var envStates = environments.Select(e => new EnvironmentStateDto(
            e.PublicId,
            e.Name,
            e.Type.ToString().ToLowerInvariant(),
            e.BaseUrl,
            e.LastCheckedAt,
            e.LastStatusCode,
            e.LastResponseTimeMs)).ToList();

        // 6. My Tasks
        var myTasks = new MyTasksDto(
            new List<RecentTestRunDto>(),
            new List<DocDraftDto>(),
            envStates,
            new List<MarketplaceItemDto>());

        // Each section is assembled in memory; no further database work happens after the awaits
        // above.
        return new ProjectDashboardDto(projectHealth, recentEndpoints, myTasks);
    }

    /// <summary>
    /// Spec and active mock server ids stay as IQueryables for the endpoint count, so it runs as a
    /// single SQL statement with nested subqueries; the monitoring count, on another context, uses
    /// them loaded as lists. This is also why these ids are built from the projects
    /// context rather than the API design one.
    /// </summary>
    private async Task<(int EndpointCount, int TestSuiteCount, int MonitoringSuiteCount, int EnvironmentCount)> CountActiveProjectResourcesAsync(
        long projectId,
        CancellationToken cancellationToken)
    {
        var specIds = projectsDbContext.Projects
            .Where(p => p.Id == projectId && !p.IsDeleted)
            .SelectMany(p => p.ApiSpecifications
                .Where(s => !s.IsDeleted)
                .Select(s => s.Id));

        var activeMockServer = projectsDbContext.Projects
            .Where(p => p.Id == projectId && !p.IsDeleted)
            .SelectMany(p => p.MockServers
                .Where(m => !m.IsDeleted && m.Status == MockServerStatus.Active)
                .Select(m => m.Id));

        var endpointCountQuery = from endpoint in projectsDbContext.Endpoints.AsNoTracking()
            where !endpoint.IsDeleted && specIds.Contains(endpoint.ApiSpecificationId)
            select new
            {
                endpoint.Id,
                endpoint.IsDeprecated,
                endpoint.Path
            };

        // Deprecated endpoints are excluded here rather than in the where clause, so the count is
        // of non-deleted, non-deprecated endpoints in non-deleted specs; Id and Path in the
        // projection do not change the count.
        var endpointCount = await endpointCountQuery.CountAsync(
            e => !e.IsDeprecated,
            cancellationToken);

        // When the project has no specs or no active mock servers these lists are empty, Contains
        // matches nothing, and a suite linked only that way is not counted.
        var specIdList = await specIds.ToListAsync(cancellationToken);
        var activeMockServerIds = await activeMockServer.ToListAsync(cancellationToken);

        // A suite counts if it is attached to one of the project's specs or to one of its active
        // mock servers, and is neither paused nor deleted; a suite matching both links is still
        // counted once.
        var monitoringSuiteCount = await monitoringDbContext.MonitoringSuites
            .AsNoTracking()
            .Where(ms =>
                ((ms.ApiSpecificationId != null && specIdList.Contains(ms.ApiSpecificationId.Value))
                 || (ms.MockServerId != null && activeMockServerIds.Contains(ms.MockServerId.Value)))
                && !ms.IsPaused && !ms.IsDeleted)
            .CountAsync(cancellationToken);

        var environmentCount = await identityDbContext.Environments
            .AsNoTracking()
            .Where(e => e.ProjectId == projectId && !e.IsDeleted)
            .CountAsync(cancellationToken);

        var testSuiteCount = await testingDbContext.TestSuites
            .AsNoTracking()
            .Where(ts => ts.ProjectId == projectId && !ts.IsDeleted)
            .CountAsync(cancellationToken);

        return (endpointCount, testSuiteCount, monitoringSuiteCount, environmentCount);
    }

    /// <summary>
    /// Returns the eight most recently touched endpoints, ordered by UpdatedAt and falling back to
    /// CreatedAt for endpoints never updated, each with tag, documentation flag and test-case
    /// count.
    /// </summary>
    private async Task<IReadOnlyList<EndpointSummaryDto>> GetRecentEndpointsAsync(
        IQueryable<long> specIdsQuery,
        CancellationToken cancellationToken)
    {
        var endpointQuery = projectsDbContext.Endpoints
            .AsNoTracking()
            .Where(e => specIdsQuery.Contains(e.ApiSpecificationId) && !e.IsDeleted)
            .OrderByDescending(e => e.UpdatedAt ?? e.CreatedAt)
            .Take(8);

        // This subquery reads the testing context, while the outer query reads the projects
        // context, so it runs as its own query once the endpoints are loaded.
        var testCountSubQuery = testingDbContext.TestCases
            .AsNoTracking()
            .Where(tc => tc.EndpointId != null && !tc.IsDeleted)
            .GroupBy(tc => tc.EndpointId ?? 0)
            .Select(g => new
            {
                EndpointId = g.Key,
                Count = g.Count()
            });

        // The left joins keep endpoints without tags, with TagName and TagColor null, but an
        // endpoint whose spec has several tag sets yields one row per tag, so Take(8) limits
        // endpoints, not rows.
        var endpointJoin =
            from endpoint in endpointQuery
            join ts in projectsDbContext.TagSets on endpoint.ApiSpecificationId equals ts.ApiSpecificationId
                into tagSetGroup
            from tagSet in tagSetGroup.DefaultIfEmpty()
            join t in projectsDbContext.Tags on tagSet.TagId equals t.Id into tagGroup
            from tag in tagGroup.DefaultIfEmpty()
            select new
            {
                endpoint.Id,
                endpoint.PublicId,
                endpoint.ApiSpecificationId,
                endpoint.Path,
                Method = endpoint.Method.ToString(),
                endpoint.IsDeprecated,
                TagName = tag != null ? tag.Name : null,
                TagColor = tag != null ? tag.Color : null,
                HasDoc = projectsDbContext.EndpointDocs.Any(d => d.EndpointId == endpoint.Id)
            };

        // HasDoc is evaluated per row as an existence check against EndpointDocs, so it is true
        // when at least one doc row points at the endpoint.
        var rows = await endpointJoin.ToListAsync(cancellationToken);

        // Distinct is needed because the tag joins can repeat the same endpoint id across rows.
        var endpointIds = rows.Select(e => e.Id).Distinct().ToList();
        // Only groups for the loaded endpoints are fetched; the null filter in the subquery means
        // the fallback key of 0 never takes effect.
        var testCounts = await testCountSubQuery
            .Where(tc => endpointIds.Contains(tc.EndpointId))
            .ToDictionaryAsync(tc => tc.EndpointId, tc => tc.Count, cancellationToken);

        // GetValueOrDefault gives 0 tests for endpoints with no test cases; the output keeps one
        // entry per joined row, so a doubly tagged endpoint appears twice.
        return rows.Select(e => new EndpointSummaryDto(
            e.PublicId,
            e.ApiSpecificationId.ToString(),
            e.Path,
            e.Method,
            e.IsDeprecated,
            e.TagName,
            e.TagColor,
            e.HasDoc,
            testCounts.GetValueOrDefault(e.Id))).ToList();
    }

    /// <summary>
    /// Sums the passed and failed case counts of the project's five newest non-deleted runs, newest
    /// by CompletedAt or else StartedAt. For example, runs with 3 passed/1 failed and 4 passed/0
    /// failed give (2, 7, 1); no runs give (0, 0, 0).
    /// </summary>
    private async Task<(int TotalRuns, int TotalPassed, int TotalFailed)> GetTestSummaryAsync(
        long projectId,
        CancellationToken cancellationToken)
    {
        // Kept as a query so the suite filter becomes a subquery inside the single runs query.
        var testSuiteIdsQuery = testingDbContext.TestSuites
            .AsNoTracking()
            .Where(ts => ts.ProjectId == projectId && !ts.IsDeleted)
            .Select(ts => ts.Id);

        var summary = await testingDbContext.TestRuns
            .AsNoTracking()
            .Where(r => testSuiteIdsQuery.Contains(r.TestSuiteId) && !r.IsDeleted)
            .OrderByDescending(r => r.CompletedAt ?? r.StartedAt)
            .Take(5)
            .Select(r => new
            {
                r.PassedCases,
                r.FailedCases
            })
            .ToListAsync(cancellationToken);

        return (
            summary.Count,
            summary.Sum(r => r.PassedCases),
            summary.Sum(r => r.FailedCases));
    }

    /// <summary>
    /// Returns up to five newest runs with suite name and case counts, lower-casing the status enum
    /// so it matches the string style of the other DTOs.
    /// </summary>
    private async Task<IReadOnlyList<TestRunSummaryDto>> GetRecentHealthRunsAsync(
        long projectId,
        CancellationToken cancellationToken)
    {
        var testSuiteIds = await testingDbContext.TestSuites
            .AsNoTracking()
            .Where(ts => ts.ProjectId == projectId && !ts.IsDeleted)
            .Select(ts => ts.Id)
            .ToListAsync(cancellationToken);

        // With no suites there can be no matching runs, so the run query is skipped and an empty
        // array is returned.
        if (testSuiteIds.Count == 0)
        {
            return Array.Empty<TestRunSummaryDto>();
        }

        var runs = await testingDbContext.TestRuns
            .AsNoTracking()
            .Where(r => testSuiteIds.Contains(r.TestSuiteId) && !r.IsDeleted)
            .OrderByDescending(r => r.CompletedAt ?? r.StartedAt)
            .Take(5)
            .Select(r => new
            {
                r.PublicId,
                r.TestSuite.Name,
                r.Status,
                CompletedAt = r.CompletedAt ?? r.StartedAt,
                r.PassedCases,
                r.FailedCases,
                r.TotalCases
            })
            .ToListAsync(cancellationToken);

        return runs.Select(r => new TestRunSummaryDto(
            r.PublicId,
            r.Name,
            r.Status.ToString().ToLowerInvariant(),
            r.CompletedAt,
            r.PassedCases,
            r.FailedCases,
            r.TotalCases)).ToList();
    }

    /// <summary>
    /// Ranks the project's endpoints by health-check results from the last seven days and returns
    /// the five weakest.
    /// </summary>
    private async Task<IReadOnlyList<TopEndpointInsightDto>> GetApiFirstTopEndpointsAsync(
        long projectId, CancellationToken cancellationToken)
    {
        var specIdsQuery = apiDesignDbContext.ApiSpecifications
            .AsNoTracking()
            .Where(s => s.ProjectId == projectId && !s.IsDeleted)
            .Select(s => s.Id);

        var recentAttempts = monitoringDbContext.HealthCheckAttempts
            .AsNoTracking()
            .Where(a => !a.IsDeleted && a.CreatedAt > DateTime.UtcNow.AddDays(-7));

        var endpointQuery = from ep in documentationDbContext.Endpoints.AsNoTracking()
            where specIdsQuery.Contains(ep.ApiSpecificationId) && !ep.IsDeleted
            let attempts = recentAttempts.Where(a =>
                a.EndpointId == ep.Id
                || (a.ApiSpecificationId == ep.ApiSpecificationId
                    && a.EndpointPath == ep.Path
                    && (a.EndpointMethod ?? "GET") == ep.Method.ToString()))
            let total = attempts.Count()
            let success = attempts.Count(a => a.IsSuccess)
            let successRate = total > 0 ? Math.Round(success * 100.0 / total, 1) : 100
            let avgResp = total > 0 ? (double?)attempts.Sum(a => (double?)a.ResponseTimeMs) / total : null
            orderby successRate, total descending
            select new
            {
                ep.Path,
                Method = ep.Method.ToString(),
                SuccessRate = successRate,
                TotalChecks = total,
                SuccessChecks = success,
                AvgResponseTimeMs = avgResp
            };

        var rows = await endpointQuery.Take(5).ToListAsync(cancellationToken);

        return rows.Select(e => new TopEndpointInsightDto(
            e.Path,
            e.Method,
            e.SuccessRate,
            e.TotalChecks,
            e.SuccessChecks,
            e.AvgResponseTimeMs)).ToList();
    }

    /// <summary>
    /// Returns the three newest non-deleted versions across all of the project's live specs, newest
    /// by PublishedAt or CreatedAt for unpublished ones.
    /// </summary>
    private async Task<IReadOnlyList<VersionSummaryDto>> GetRecentVersionsAsync(
        long projectId,
        CancellationToken cancellationToken)
    {
        var specIdsQuery = apiDesignDbContext.ApiSpecifications
            .Where(s => s.ProjectId == projectId && !s.IsDeleted)
            .Select(s => s.Id);

        var versions = await apiDesignDbContext.SpecVersions
            .AsNoTracking()
            .Where(v => specIdsQuery.Contains(v.ApiSpecificationId) && !v.IsDeleted)
            .OrderByDescending(v => v.PublishedAt ?? v.CreatedAt)
            .Take(3)
            .Select(v => new
            {
                v.VersionNumber,
                v.Status,
                v.PublishedAt,
                v.Changelog
            })
            .ToListAsync(cancellationToken);

        // Status is lower-cased to a string; PublishedAt stays null for versions that were never
        // published.
        return versions.Select(v => new VersionSummaryDto(
            v.VersionNumber,
            v.Status.ToString().ToLowerInvariant(),
            v.PublishedAt,
            v.Changelog)).ToList();
    }
}
