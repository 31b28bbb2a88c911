/*
 * Computes three dashboard percentages for a project from its non-deleted endpoints in the latest
 * version of each non-deleted spec: endpoints with a description or summary, test suites per
 * endpoint, and caller-supplied mock rules per endpoint. Spec and version queries stay unexecuted
 * and are composed into the endpoint query, so only id and text fields are loaded.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Dashboard.Contracts.Dtos;

namespace Qualetro.Modules.Dashboard.Infrastructure.Handlers;

public partial class GetProjectDashboardQueryHandler
{
    // ── Private helpers ───────────────────────────────────────────────────────

    private async Task<(
        decimal EndpointValidation,
        decimal TestCoverage,
        decimal SchemaValidationIntegrity)> GetEndpointValidationCoverage(
        long                      projectId,
        int                       mockRulesCount,
        CancellationToken         cancellationToken)
    {
        // Spec ids of the project and the latest version of each spec
        var specIdsQuery = _apiDesignDbContext.ApiSpecifications
            .Where(s => s.ProjectId == projectId && !s.IsDeleted)
            .Select(s => s.Id);

        var latestVersionIds = GetLatestVersionIdsQuery(specIdsQuery);

        var endpoints = await _apiDesignDbContext.Endpoints
            .AsNoTracking()
            .Where(e =>
                specIdsQuery.Contains(e.ApiSpecificationId) &&
                e.SpecVersionId.HasValue &&
                latestVersionIds.Contains(e.SpecVersionId.Value) &&
                !e.IsDeleted)
            .Select(e => new { e.Id, e.Description, e.Summary })
            .ToListAsync(cancellationToken);

        var endpointCount = endpoints.Count;
        // With no endpoints this returns 100, 0, 100 without querying test suites, which also
        // avoids dividing by zero.
        if (endpointCount == 0)
            return (100m, 0m, 100m);
        var endpointWithDoc = endpoints.Count(e => !string.IsNullOrWhiteSpace(e.Description) || !string.IsNullOrWhiteSpace(e.Summary));
        // For example, 3 documented of 4 endpoints gives 75.0.
        var documentationCoverage = Math.Round((decimal)endpointWithDoc / endpointCount * 100, 1);
        // Test suites (an actual count query)
        var testSuitesCount = await _testingDbContext.TestSuites
            .AsNoTracking()
            .CountAsync(ts => ts.ProjectId == projectId && !ts.IsDeleted, cancellationToken);

        // This counts project suites rather than matching them to endpoints, so 6 suites over 4
        // endpoints gives 150, capped to 100.
        var endpointsWithTestsPercent = Math.Min(100, Math.Round(
            (decimal)testSuitesCount / endpointCount * 100, 1));

        // Mock rules
        var endpointsWithMockRulesPercent = Math.Min(
            100, Math.Round((decimal)mockRulesCount / endpointCount * 100, 1));

        // Values map to the tuple names by position.
        return (documentationCoverage,
            endpointsWithTestsPercent,
            endpointsWithMockRulesPercent
        );
    }
}
