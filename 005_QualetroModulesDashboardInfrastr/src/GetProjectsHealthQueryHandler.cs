using Microsoft.EntityFrameworkCore;
using MediatR;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Dashboard.Application.Queries.GetProjectsHealth;
using Qualetro.Modules.Dashboard.Contracts.Dtos;
using Qualetro.Modules.MockServer.Infrastructure.Data;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Modules.Security.Contracts;
using Qualetro.Modules.Testing.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Quality;

namespace Qualetro.Modules.Dashboard.Infrastructure.Handlers;

public class GetProjectsHealthQueryHandler(
    ProjectsDbContext projectsDbContext,
    ApiDesignDbContext apiDesignDbContext,
    TestingDbContext testingDbContext,
    MockServerDbContext mockServerDbContext,
    ISecurityModule securityModule)
    : IQueryHandler<GetProjectsHealthQuery, IReadOnlyList<ProjectHealthDto>>
{
    /// <summary>Weight of the test pass rate factor in the health score.</summary>
    private const decimal TestPassRateWeight = 0.30m;

    /// <summary>Weight of the documentation coverage factor in the health score.</summary>
    private const decimal DocCoverageWeight = 0.25m;

    /// <summary>Weight of the security factor in the health score.</summary>
    private const decimal SecurityWeight = 0.20m;

    /// <summary>Weight of the endpoint completeness factor in the health score.</summary>
    private const decimal EndpointCompletenessWeight = 0.15m;

    /// <summary>Weight of the mock coverage factor in the health score.</summary>
    private const decimal MockCoverageWeight = 0.10m;

    /// <summary>
    /// Computes the per-project health score for every (non-deleted) project in the requested
    /// organization. All DB IO happens up front (project list, spec→version mapping, per-endpoint
    /// response/example facts, the latest run per suite, the mock rule counts, the recent trend
    /// runs and the security scores). The per-project metric and scoring helpers are all pure.
    /// </summary>
    public async Task<IReadOnlyList<ProjectHealthDto>> Handle(GetProjectsHealthQuery request, CancellationToken cancellationToken)
    {
        var projects = await projectsDbContext.Projects
            .AsNoTracking()
            .Where(p => p.OrganizationId == request.OrganizationId && !p.IsDeleted)
            .Select(p => new { p.Id, p.PublicId, p.Name })
            .ToListAsync(cancellationToken);

        // Returns early so that no later query runs with an empty id list.
        if (projects.Count == 0)
            return [];

        var projectIds = projects.Select(p => p.Id).ToList();

        // Spec → project mapping; non-deleted specs only.
        var specs = await apiDesignDbContext.ApiSpecifications
            .AsNoTracking()
            .Where(s => projectIds.Contains(s.ProjectId) && !s.IsDeleted)
            .Select(s => new { s.Id, s.ProjectId })
            .ToListAsync(cancellationToken);

        var specIds = specs.Select(s => s.Id).ToList();
        var specToProject = specs.ToDictionary(s => s.Id, s => s.ProjectId);

        var latestVersionIds = await GetLatestVersionIdsAsync(specIds, cancellationToken);

        // Endpoints of each spec's latest version.
        var endpoints = specIds.Count == 0 || latestVersionIds.Count == 0
            ? []
            : (await apiDesignDbContext.Endpoints
                .AsNoTracking()
                .Where(e => specIds.Contains(e.ApiSpecificationId)
                    && e.SpecVersionId.HasValue
                    && latestVersionIds.Contains(e.SpecVersionId.Value)
                    && !e.IsDeleted)
                .Select(e => new { e.Id, e.ApiSpecificationId, e.Description, e.Summary })
                .ToListAsync(cancellationToken))
                .Select(e => new EndpointInfo(e.Id, e.ApiSpecificationId, e.Description, e.Summary))
                .ToList();

        var endpointIds = endpoints.Select(e => e.Id).ToList();

        // Per response row: endpoint id, has-response-schema, response-has-example.
        var endpointResponses = endpointIds.Count == 0
            ? []
            : (await apiDesignDbContext.EndpointResponses
                .AsNoTracking()
                .Where(r => endpointIds.Contains(r.EndpointId) && !r.IsDeleted)
                .Select(r => new
                {
                    r.EndpointId,
                    HasSchema = (r.SchemaId != null) || (r.SchemaJson != null && r.SchemaJson != ""),
                    HasExample = r.Example != null && r.Example != ""
                })
                .ToListAsync(cancellationToken))
                .Select(r => new ResponseFact(r.EndpointId, r.HasSchema, r.HasExample))
                .ToList();

        // Any non-deleted response row counts toward endpoint completeness, whatever its schema or
        // example state.
        var endpointsWithResponse = endpointResponses.Select(r => r.EndpointId).ToHashSet();
        var endpointsWithResponseSchema = endpointResponses
            .Where(r => r.HasSchema)
            .Select(r => r.EndpointId)
            .ToHashSet();
        var endpointsWithExample = endpointResponses
            .Where(r => r.HasExample)
            .Select(r => r.EndpointId)
            .ToHashSet();

        // Endpoints with a non-null, non-empty request body Example — used together with
        // endpointsWithExample for the HasExample documentation fact.
        var endpointsWithRequestBodyExample = endpointIds.Count == 0
            ? []
            : (await apiDesignDbContext.EndpointRequestBodies
                .AsNoTracking()
                .Where(rb => endpointIds.Contains(rb.EndpointId) && !rb.IsDeleted
                    && rb.Example != null && rb.Example != "")
                .Select(rb => rb.EndpointId)
                .Distinct()
                .ToListAsync(cancellationToken))
                .ToHashSet();

        var testSuites = await testingDbContext.TestSuites
            .AsNoTracking()
            .Where(ts => projectIds.Contains(ts.ProjectId) && !ts.IsDeleted)
            .Select(ts => new { ts.Id, ts.ProjectId })
            .ToListAsync(cancellationToken);

        var suiteIds = testSuites.Select(s => s.Id).ToList();
        var suiteToProject = testSuites.ToDictionary(s => s.Id, s => s.ProjectId);

        // Latest Completed/Failed run of each suite.
        var runs = suiteIds.Count == 0
            ? []
            : await testingDbContext.TestRuns
                .AsNoTracking()
                .Where(r => suiteIds.Contains(r.TestSuiteId) && !r.IsDeleted
                    && (r.Status == Testing.Domain.Entities.TestRunStatus.Passed
                        || r.Status == Testing.Domain.Entities.TestRunStatus.Failed))
                .GroupBy(r => r.TestSuiteId)
                .Select(g => g.OrderByDescending(x => x.StartedAt).First())
                .ToListAsync(cancellationToken);

        var runsSummary = runs
            .Select(r => new RunSummary(r.TestSuiteId, r.TotalCases, r.PassedCases))
            .ToList();

        var now = DateTime.UtcNow;
        var twoWeeksAgo = now.AddDays(-14);
        var weekAgo = now.AddDays(-7);

        // Trend window — every Completed/Failed run in the last 14 days for the project.
        var trendRuns = suiteIds.Count == 0
            ? []
            : await testingDbContext.TestRuns
                .AsNoTracking()
                .Where(r => suiteIds.Contains(r.TestSuiteId) && !r.IsDeleted
                    && (r.Status == Testing.Domain.Entities.TestRunStatus.Passed
                        || r.Status == Testing.Domain.Entities.TestRunStatus.Failed)
                    && r.CompletedAt >= twoWeeksAgo)
                .Select(r => new { r.TestSuiteId, r.CompletedAt, r.TotalCases, r.PassedCases })
                .ToListAsync(cancellationToken);

        var trendRunsSummary = trendRuns
            .Where(r => r.CompletedAt.HasValue)
            .Select(r => new TrendRun(r.TestSuiteId, r.CompletedAt!.Value, r.TotalCases, r.PassedCases))
            .ToList();

        // Mock rules configured per project (non-deleted rules on non-deleted servers).
        var mockRulesCountPerProject = await mockServerDbContext.MockServers
            .AsNoTracking()
            .Where(server => projectIds.Contains(server.ProjectId) && server.OrganizationId == request.OrganizationId && !server.IsDeleted)
            .SelectMany(server => server.Rules, (server, rule) => new { server, rule })
            .Where(x => !x.rule.IsDeleted)
            .GroupBy(x => x.server.ProjectId, x => x.rule)
            .Select(g => new { ProjectId = g.Key, Count = g.LongCount() })
            .ToDictionaryAsync(x => x.ProjectId, x => x.Count, cancellationToken);

        var endpointsByProject = endpoints
            .GroupBy(e => specToProject[e.ApiSpecificationId])
            .ToDictionary(g => g.Key, g => g.ToList());

        var runsByProject = runsSummary
            .GroupBy(r => suiteToProject[r.SuiteId])
            .ToDictionary(g => g.Key, g => g.ToList());

        var trendsByProject = trendRunsSummary
            .GroupBy(r => suiteToProject[r.SuiteId])
            .ToDictionary(g => g.Key, g => g.ToList());

        // Null or missing entries leave SecurityScore null, and CalculateHealthScore then
        // renormalizes the other weights.
        var securityScores = await securityModule.GetSecurityScoresForProjectsAsync(projectIds, cancellationToken);

        var results = projects.Select(p =>
        {
            // Projects with no endpoints, runs or trend runs get empty lists. The factor helpers
            // then return their 100 or "stable" defaults.
            var pEndpoints = endpointsByProject.GetValueOrDefault(p.Id, []);
            var pRuns = runsByProject.GetValueOrDefault(p.Id, []);
            var pTrend = trendsByProject.GetValueOrDefault(p.Id, []);

            var docEndpoints = pEndpoints
                .Select(e => new EndpointDocFacts(
                    // Whitespace-only summary is treated as missing.
                    HasSummary: !string.IsNullOrWhiteSpace(e.Summary),
                    // Same as HasSummary but against the description.
                    HasDescription: !string.IsNullOrWhiteSpace(e.Description),
                    HasResponseSchema: endpointsWithResponseSchema.Contains(e.Id),
                    HasExample: endpointsWithExample.Contains(e.Id) || endpointsWithRequestBodyExample.Contains(e.Id)))
                .ToList();

            var factors = new HealthFactorsDto(
                TestPassRate: ComputeTestPassRate(pRuns),
                DocCoverage: DocumentationCoverage.Score(docEndpoints),
                SecurityScore: securityScores.GetValueOrDefault(p.Id),
                EndpointCompleteness: ComputeEndpointCompleteness(pEndpoints, endpointsWithResponse),
                MockCoverage: ComputeMockCoverage(pEndpoints.Count, mockRulesCountPerProject.GetValueOrDefault(p.Id, 0L)));

            var healthScore = CalculateHealthScore(factors);
            var trend = ClassifyTrend(pTrend, weekAgo);

            return new ProjectHealthDto(p.PublicId, p.Name, healthScore, factors, trend);
        })
        .OrderBy(r => r.HealthScore)
        .ToList();

        return results;
    }

    /// <summary>
    /// Finds each spec's newest non-deleted published version id. Specs without a published
    /// version fall back to their most recently created non-deleted draft or in-review version.
    /// </summary>
    private async Task<HashSet<long>> GetLatestVersionIdsAsync(
        IReadOnlyCollection<long> specIds,
        CancellationToken cancellationToken)
    {
        if (specIds.Count == 0)
            return [];

        var versions = await apiDesignDbContext.SpecVersions
            .AsNoTracking()
            .Where(v => specIds.Contains(v.ApiSpecificationId)
                && v.Status == ApiDesign.Domain.Enums.VersionStatus.Published
                && !v.IsDeleted)
            .GroupBy(v => v.ApiSpecificationId)
            .Select(g => new
            {
                SpecId = g.Key,
                VersionId = g.OrderByDescending(v => v.PublishedAt).First().Id
            })
            .ToListAsync(cancellationToken);

        // Collects the specs that already have a published version, so only the rest go to the
        // draft/in-review fallback query.
        var latestIds = versions
            .Select(p => p.SpecId)
            .ToHashSet();

        var missingSpecs = specIds.Except(latestIds).ToList();

        var missingVersionIds = missingSpecs.Count == 0
            ? []
            : await apiDesignDbContext.SpecVersions
                .AsNoTracking()
                .Where(v => missingSpecs.Contains(v.ApiSpecificationId)
                    && (v.Status == ApiDesign.Domain.Enums.VersionStatus.Draft
                        || v.Status == ApiDesign.Domain.Enums.VersionStatus.Review)
                    && !v.IsDeleted)
                .GroupBy(v => v.ApiSpecificationId)
                .Select(g => g.OrderByDescending(v => v.CreatedAt).First().Id)
                .ToListAsync(cancellationToken);

        // Returns the version ids from both passes merged. Specs with no qualifying version
        // contribute nothing, and their endpoints drop out.
        return versions.Select(p => p.VersionId).Concat(missingVersionIds).ToHashSet();
    }

    private record EndpointInfo(long Id, long ApiSpecificationId, string? Description, string? Summary);

    private record ResponseFact(long EndpointId, bool HasSchema, bool HasExample);

    private record RunSummary(long SuiteId, int TotalCases, int PassedCases);

    private record TrendRun(long SuiteId, DateTime CompletedAt, int TotalCases, int PassedCases);


    /// <summary>
    /// Computes the pass rate as a whole-number percentage (0-100) from the latest completed
    /// run of each suite. Returns 100 when no completed runs exist — projects with no test activity
    /// score as "passing" rather than being penalized for missing data.
    /// </summary>
    private static int ComputeTestPassRate(List<RunSummary> runs)
    {
        // Projects with no completed or failed runs score 100, so missing tests do not lower the
        // health score.
        if (runs.Count == 0)
            return 100;

        var total = runs.Sum(r => r.TotalCases);
        var passed = runs.Sum(r => r.PassedCases);

        // Guards the division when every latest run reported zero cases.
        if (total <= 0)
            return 100;

        // Sums cases across suites instead of averaging per-suite rates, so a suite with many
        // cases outweighs a small one. Example: 45 of 50 and 5 of 10 give 50 / 60, about 83.3,
        // which rounds to 83.
        return (int)Math.Round((decimal)passed / total * 100m);
    }

    /// <summary>
    /// Computes the percentage (0-100) of endpoints in the latest version that have a
    /// non-deleted response row attached. Returns 100 when there are no endpoints — naming
    /// nothing means nothing is missed.
    /// </summary>
    private static int ComputeEndpointCompleteness(
        List<EndpointInfo> endpoints,
        HashSet<long> endpointsWithResponse)
    {
        // No endpoints means no endpoint can lack a response, so the factor is 100.
        if (endpoints.Count == 0)
            return 100;

        return (int)Math.Round(
            (decimal)endpoints.Count(e => endpointsWithResponse.Contains(e.Id))
            / endpoints.Count * 100m);
    }

    /// <summary>
    /// Surfaces the mock rules that are configured against the project as a 0-100 score.
    /// The score is the count of non-deleted mock rules divided by the total endpoint count, capped at 100.
    /// When there are no endpoints, the score defaults to 100 (no signal → no penalty).
    /// </summary>
    private static int ComputeMockCoverage(int totalEndpoints, long mockRulesCount)
    {
        // Returns 100 when there are no endpoints, which also avoids dividing by zero. Rules still
        // count for nothing in that case.
        if (totalEndpoints == 0)
            return 100;

        var ratio = (decimal)mockRulesCount / totalEndpoints * 100m;
        // Rules are counted per project, not matched to endpoints, so extra rules push the ratio
        // past 100. The cap keeps the factor within 0-100. Example: 30 rules over 20 endpoints
        // gives 150, which is capped to 100.
        return (int)Math.Min(100m, Math.Round(ratio));
    }

    /// <summary>
    /// Combines the per-factor scores into a single 0-100 score using fixed weights:
    /// PassRate=0.30, DocCoverage=0.25, Security=0.20, EndpointCompleteness=0.15, MockCoverage=0.10.
    /// When Security is null the remaining weights are renormalized so the score still uses all
    /// available inputs without penalising projects that have no scores yet.
    /// </summary>
    private static int CalculateHealthScore(HealthFactorsDto factors)
    {
        var weightedSum = factors.TestPassRate * TestPassRateWeight
            + factors.DocCoverage * DocCoverageWeight
            + factors.EndpointCompleteness * EndpointCompletenessWeight
            + factors.MockCoverage * MockCoverageWeight;

        // Fixed denominator when Security is available, renormalized otherwise.
        const decimal baseDenominator = 0.30m + 0.25m + 0.15m + 0.10m; // 0.80
        var denominator = baseDenominator;

        // SecurityScore is nullable. A project with no security score adds nothing here, and the
        // other four weights are scaled back up to a full 0-100 range.
        if (factors.SecurityScore is int security)
        {
            weightedSum += security * SecurityWeight;
            denominator += SecurityWeight; // 1.00
        }

        // Example: pass 80, docs 60, completeness 100, mocks 50 and security 90 give 24 + 15 + 15
        // + 5 + 18 = 77, and 77 / 1.00 = 77. Without security the sum is 59, and 59 / 0.80 =
        // 73.75, which rounds to 74. Math.Round on decimal rounds halves to even, so 72.5 becomes
        // 72.
        return (int)Math.Round(weightedSum / denominator);
    }

    /// <summary>
    /// Classifies the project trend by comparing the pass rate of the most recent 7-day window
    /// against the prior 7-day window. A swing greater than 5 percentage points flips the label;
    /// otherwise the trend is "stable". When either window has no runs the trend defaults to "stable".
    /// </summary>
    private static string ClassifyTrend(List<TrendRun> runs, DateTime weekAgo)
    {
        // Both windows come from the same 14-day set, split at weekAgo. A run completed exactly at
        // weekAgo counts as this week.
        var thisWeek = runs.Where(r => r.CompletedAt >= weekAgo).ToList();
        var lastWeek = runs.Where(r => r.CompletedAt < weekAgo).ToList();

        // With no runs in one window there is nothing to compare, so the label is "stable" rather
        // than a swing against zero.
        if (thisWeek.Count == 0 || lastWeek.Count == 0)
            return "stable";

        var thisWeekRate = ComputeTrendPassRate(thisWeek);
        var lastWeekRate = ComputeTrendPassRate(lastWeek);
        var delta = thisWeekRate - lastWeekRate;

        // The thresholds are strict, so a change of exactly 5 points stays "stable". Example: 78%
        // last week and 84% this week gives +6, which is "improving".
        return delta switch
        {
            > 5m => "improving",
            < -5m => "declining",
            _ => "stable",
        };
    }

    private static decimal ComputeTrendPassRate(List<TrendRun> runs)
    {
        if (runs.Count == 0)
            return 0m;

        var total = runs.Sum(r => r.TotalCases);
        var passed = runs.Sum(r => r.PassedCases);

        // Returns 0 for windows whose runs have no cases. Such a window can then look like a drop
        // or a rise next to the other.
        return total > 0 ? (decimal)passed / total * 100m : 0m;
    }
}
