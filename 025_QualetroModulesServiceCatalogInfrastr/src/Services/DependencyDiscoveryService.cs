using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Contracts;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.MockServer.Contracts;
using Qualetro.Modules.ServiceCatalog.Domain.Enums;
using Qualetro.Modules.ServiceCatalog.Infrastructure.Data;
using Qualetro.Modules.ServiceCatalog.Infrastructure.Data.Entities;
using Qualetro.Modules.Testing.Contracts;

namespace Qualetro.Modules.ServiceCatalog.Infrastructure.Services;

/// <summary>
/// Finds what a project's specs use of other projects' specs: test cases linked to their
/// endpoints or calling under their base paths (TestCases), test cases calling their projects'
/// mock servers (MockRules), and schema $refs naming them (SchemaRefs). Each finding becomes a
/// Suggested dependency unless one already stands for the same pair; rejected and active ones are
/// left as they are.
/// </summary>
public class DependencyDiscoveryService(
    ServiceCatalogDbContext dbContext,
    IApiDesignModule apiDesign,
    ITestingModule testing,
    IMockServerModule mockServer)
{
    /// <summary>
    /// Each suggestion is one piece of evidence for a source→target spec pair. Evidence that names
    /// no endpoint has a null Endpoint.
    /// </summary>
    private sealed record Suggestion(long SourceSpecId, long TargetSpecId, DependencyDiscoveredFrom From, string Evidence, SpecDependencyEndpoint? Endpoint);

    public async Task<DependencyDiscoveryRun> RunAsync(
        long organizationId, long projectId, Guid projectPublicId, DiscoveryRunType runType, long? userId, CancellationToken ct)
    {
        // The run's counts are filled in while pairs are handled. It is stored in the same single
        // save as the dependencies.
        var run = new DependencyDiscoveryRun
        {
            OrganizationId = organizationId, ProjectId = projectId, ProjectPublicId = projectPublicId,
            RunType = runType, RunByUserId = userId, StartedAt = DateTimeOffset.UtcNow,
        };
        var specs = await apiDesign.GetSpecProjectMappingAsync(organizationId, ct);
        // Specs are ordered by id so that the project's lowest-id spec is the source of every
        // test-case and mock-server finding. A project with several specs credits all of them to
        // that one.
        var own = specs.Values.Where(s => s.ProjectId == projectId).OrderBy(s => s.SpecId).ToList();
        var others = specs.Values.Where(s => s.ProjectId != projectId).ToList();
        var suggestions = new List<Suggestion>();

        // Test-case and mock-server evidence is gathered only when the project has a spec to be
        // its source.
        if (own.Count > 0 && runType is DiscoveryRunType.TestCases or DiscoveryRunType.All or DiscoveryRunType.MockRules)
        {
            var source = own[0].SpecId;
            var testCases = await testing.GetTestCasesForDiscoveryAsync(projectId, ct);
            // TestCases and All look at endpoint links and base paths. MockRules looks only at
            // mock servers.
            if (runType != DiscoveryRunType.MockRules)
            {
                var linked = await apiDesign.GetSpecIdsByEndpointIdsAsync(testCases.Where(t => t.LinkedEndpointId.HasValue).Select(t => t.LinkedEndpointId!.Value), ct);
                var linkedInfo = await apiDesign.GetEndpointBasicInfoByIdsAsync(linked.Keys.ToList(), ct);
                // Base paths that are empty or only slashes are dropped, because "/" would match
                // every URL.
                var basePaths = (await apiDesign.GetSpecsWithBasePathAsync(organizationId, ct))
                    .Where(b => b.ProjectId != projectId && b.BasePath.Trim('/').Length > 0).ToList();
                foreach (var test in testCases)
                {
                    // A link to another project's endpoint wins. A test linked to its own
                    // project's endpoint, or to none, falls through to base-path matching.
                    if (test.LinkedEndpointId is { } endpointId && linked.TryGetValue(endpointId, out var target)
                        && specs.TryGetValue(target, out var spec) && spec.ProjectId != projectId)
                    {
                        var info = linkedInfo.GetValueOrDefault(endpointId);
                        suggestions.Add(new(source, target, DependencyDiscoveredFrom.TestCase, test.Name,
                            new SpecDependencyEndpoint { EndpointPublicId = info?.PublicId, Method = info?.Method, Path = info?.Path }));
                        continue;
                    }
                    var path = PathOf(test.RawUrl);
                    // The match is case-insensitive and on a segment boundary. Base path "orders"
                    // matches "/orders" and "/Orders/7" but not "/orders-v2". The first matching
                    // spec in returned order wins.
                    var byBasePath = basePaths.FirstOrDefault(b => path.StartsWith("/" + b.BasePath.Trim('/') + "/", StringComparison.OrdinalIgnoreCase)
                        || path.Equals("/" + b.BasePath.Trim('/'), StringComparison.OrdinalIgnoreCase));
                    if (byBasePath is not null)
                        suggestions.Add(new(source, byBasePath.SpecId, DependencyDiscoveredFrom.TestCase, test.Name,
                            new SpecDependencyEndpoint { Method = test.Method, Path = path }));
                }
            }
            if (runType is DiscoveryRunType.MockRules or DiscoveryRunType.All)
            {
                var servers = (await mockServer.GetMockServersForDiscoveryAsync(organizationId, ct))
                    .Where(m => m.IsActive && m.ProjectId != projectId && !string.IsNullOrEmpty(m.MockCode)).ToList();
                // One suggestion is made per test and per active mock server of another project
                // whose code appears anywhere in the URL. The target is that project's lowest-id
                // spec. A project without specs gives none.
                foreach (var test in testCases)
                foreach (var server in servers.Where(m => test.RawUrl.Contains(m.MockCode, StringComparison.OrdinalIgnoreCase)))
                {
                    var target = others.Where(s => s.ProjectId == server.ProjectId).OrderBy(s => s.SpecId).FirstOrDefault();
                    if (target is not null)
                        suggestions.Add(new(source, target.SpecId, DependencyDiscoveredFrom.MockRule, test.Name, null));
                }
            }
        }
        if (runType is DiscoveryRunType.SchemaRefs or DiscoveryRunType.All)
        {
            // Here the source is the spec holding the $ref, not the project's first spec. Spec
            // public ids are tried before project slugs. Empty slugs are skipped because they
            // would match any URI.
            foreach (var reference in await apiDesign.GetCrossProjectSchemaRefsAsync(projectId, ct))
            {
                var target = others.FirstOrDefault(s => reference.RefUri.Contains(s.SpecPublicId.ToString(), StringComparison.OrdinalIgnoreCase))
                    ?? others.FirstOrDefault(s => s.ProjectSlug.Length > 0 && reference.RefUri.Contains(s.ProjectSlug, StringComparison.OrdinalIgnoreCase));
                if (target is not null)
                    suggestions.Add(new(reference.SpecId, target.SpecId, DependencyDiscoveredFrom.SchemaRef, reference.RefUri, null));
            }
        }

        // All evidence for a pair folds into one dependency. For example, three test cases and one
        // $ref from spec 7 to spec 12 count as one in SuggestionsFound.
        var pairs = suggestions.GroupBy(s => (s.SourceSpecId, s.TargetSpecId)).ToList();
        run.SuggestionsFound = pairs.Count;
        foreach (var pair in pairs)
        {
            // DiscoveredFrom takes the kind of the earliest evidence: test cases come before mock
            // rules, which come before schema refs.
            var first = pair.First();
            // The stored metadata is {"Evidence":[...]}, with repeated test names or URIs listed
            // once.
            var metadata = JsonSerializer.Serialize(new { Evidence = pair.Select(s => s.Evidence).Distinct().ToList() });
            var endpoints = pair.Where(s => s.Endpoint is not null).Select(s => s.Endpoint!)
                .DistinctBy(e => (e.EndpointPublicId, e.Method, e.Path)).ToList();
            // The existing dependency is looked up by pair whatever its status, with one query per
            // pair.
            var existing = await dbContext.SpecDependencies.Include(d => d.Endpoints)
                .FirstOrDefaultAsync(d => d.OrganizationId == organizationId && d.SourceSpecId == pair.Key.SourceSpecId && d.TargetSpecId == pair.Key.TargetSpecId, ct);
            switch (existing?.Status)
            {
                case null:
                    var dependency = new SpecDependency
                    {
                        OrganizationId = organizationId, SourceSpecId = pair.Key.SourceSpecId, TargetSpecId = pair.Key.TargetSpecId,
                        TargetType = DependencyTargetType.InternalSpec, Criticality = DependencyCriticality.Medium,
                        DependencyType = DependencyType.Http, Source = DependencySource.AutoDiscovered,
                        Status = DependencyStatus.Suggested, DiscoveredFrom = first.From, DiscoveryMetadataJson = metadata,
                        Endpoints = endpoints,
                    };
                    dependency.SetCreated(userId);
                    dbContext.SpecDependencies.Add(dependency);
                    run.Added++;
                    break;
                // A dependency that is still Suggested is refreshed with the latest evidence, and
                // its endpoints are replaced whole.
                case DependencyStatus.Suggested:
                    existing.DiscoveredFrom = first.From;
                    existing.DiscoveryMetadataJson = metadata;
                    dbContext.SpecDependencyEndpoints.RemoveRange(existing.Endpoints);
                    existing.Endpoints = endpoints;
                    existing.SetModified(userId);
                    run.Updated++;
                    break;
                // Rejected pairs are never suggested again.
                case DependencyStatus.Rejected:
                    run.SkippedRejected++;
                    break;
                // Every other status, such as Active or archived, is left untouched and counted as
                // active.
                default:
                    run.SkippedActive++;
                    break;
            }
        }
        run.CompletedAt = DateTimeOffset.UtcNow;
        dbContext.DependencyDiscoveryRuns.Add(run);
        // New dependencies, refreshed suggestions and the run are saved together.
        await dbContext.SaveChangesAsync(ct);
        return run;
    }

    private static string PathOf(string rawUrl) =>
        Uri.TryCreate(rawUrl, UriKind.Absolute, out var uri) ? uri.AbsolutePath : "/" + rawUrl.Split('?')[0].TrimStart('/');
}
