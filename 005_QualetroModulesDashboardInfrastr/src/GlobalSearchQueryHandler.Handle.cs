/*
 * Runs an organization-wide search. It first loads the organization's non-deleted project ids and
 * their public ids and names. It then loads only the specification and mock server lookups that
 * the requested categories need, and starts one search task per module through RunInScopeAsync,
 * all sharing a single GlobalSearchContext. The per-module result lists are flattened into one
 * response, whose hasMore flag comes from IsTypeLimitReached. Each response is cached under a key
 * built from the organization, the lowercased query, the sorted types, the limit and the skip, so
 * a repeat request returns before any database work.
 */
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Identity.Infrastructure.Data;
using Qualetro.Modules.MockServer.Domain.Entities;
using Qualetro.Modules.MockServer.Infrastructure.Data;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Modules.Dashboard.Application.Queries.GlobalSearch;
using Qualetro.Modules.Dashboard.Contracts.Dtos;
using Qualetro.Modules.Testing.Domain.Entities;
using Qualetro.Modules.Testing.Infrastructure.Data;
using Qualetro.Modules.Monitoring.Domain.Entities;
using Qualetro.Modules.Monitoring.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.DependencyInjection;

namespace Qualetro.Modules.Dashboard.Infrastructure.Handlers;

/// <summary>Handles GlobalSearchQuery across all modules. Each module is searched independently; results are combined and returned.</summary>
public partial class GlobalSearchQueryHandler : IQueryHandler<GlobalSearchQuery, SearchResultsDto>
{
    public async Task<SearchResultsDto> Handle(GlobalSearchQuery request, CancellationToken cancellationToken)
    {
        // A blank query or one shorter than two characters returns an empty response at once,
        // without caching or database access; a null query is echoed back as an empty string.
        if (string.IsNullOrWhiteSpace(request.Query) || request.Query.Length < 2)
            return new SearchResultsDto(Array.Empty<SearchResultDto>(), 0, request.Query ?? string.Empty, false);

        // A null or empty Types array means every SearchEntityType is searched.
        var types = request.Types is { Length: > 0 } ? request.Types : Enum.GetValues<SearchEntityType>();
        // Sorting makes the key order-independent, so [Schema, Project] and [Project, Schema]
        // share one cache entry.
        var typesKey = string.Join(",", types.OrderBy(t => t).Select(t => t.ToString()));
        // The key holds the raw Limit and Skip, before the clamping below, so Limit 50 and Limit
        // 20 get separate entries even though both search with 20.
        var cacheKey = $"global-search-{request.OrganizationId}-{request.Query.ToLowerInvariant()}-{typesKey}-{request.Limit}-{request.Skip}";
        if (cache.TryGetValue(cacheKey, out SearchResultsDto? cached))
            return cached!;

        var query = request.Query.ToLowerInvariant();
        // Limit is capped but not floored, and Skip is floored at zero: Limit 50 becomes 20, and
        // Skip -3 becomes 0.
        var limit = Math.Min(request.Limit, 20);
        var skip = Math.Max(request.Skip, 0);

        List<long> projectIds;
        Dictionary<long, (Guid PublicId, string Name)> projectLookup;
        // The projects scope is disposed once this block ends, so only the id list and the lookup
        // outlive it.
        using (var scope = scopeFactory.CreateScope())
        {
            var projectsDb = scope.ServiceProvider.GetRequiredService<ProjectsDbContext>();
            projectIds = await projectsDb.Projects
                .AsNoTracking()
                .Where(p => p.OrganizationId == request.OrganizationId && !p.IsDeleted)
                .Select(p => p.Id)
                .ToListAsync(cancellationToken);

            if (projectIds.Count > 0)
            {
                // The second query reads the public id and name for the ids just found, keyed by
                // internal id so that module results can be mapped back to their project.
                var projectList = await projectsDb.Projects
                    .AsNoTracking()
                    .Where(p => projectIds.Contains(p.Id))
                    .Select(p => new { p.Id, p.PublicId, p.Name })
                    .ToListAsync(cancellationToken);
                projectLookup = projectList.ToDictionary(p => p.Id, p => (p.PublicId, p.Name));
            }
            else
            {
                projectLookup = new Dictionary<long, (Guid, string)>();
            }
        }

        Dictionary<long, SpecInfo>? specLookup;
        // The specification lookup is loaded only when projects exist and an endpoint, schema or
        // tag category is requested; otherwise it stays null.
        if (projectIds.Count > 0 && (types.Contains(SearchEntityType.Endpoint) || types.Contains(SearchEntityType.Schema) || types.Contains(SearchEntityType.EndpointTag)))
        {
            using var scope = scopeFactory.CreateScope();
            var apiDb = scope.ServiceProvider.GetRequiredService<ApiDesignDbContext>();
            specLookup = await apiDb.ApiSpecifications
                .AsNoTracking()
                .Where(s => projectIds.Contains(s.ProjectId) && !s.IsDeleted)
                .Select(s => new SpecInfo(s.Id, s.PublicId, s.ProjectId, s.Name))
                .ToDictionaryAsync(s => s.Id, cancellationToken);
        }
        else
        {
            specLookup = null;
        }

        Dictionary<long, MockServerInfo>? mockServerLookup;
        // The mock server lookup follows the same rule, loading only when projects exist and
        // MockRule is requested.
        if (projectIds.Count > 0 && types.Contains(SearchEntityType.MockRule))
        {
            using var scope = scopeFactory.CreateScope();
            var mockDb = scope.ServiceProvider.GetRequiredService<MockServerDbContext>();
            mockServerLookup = await mockDb.MockServers
                .AsNoTracking()
                .Where(ms => projectIds.Contains(ms.ProjectId) && !ms.IsDeleted)
                .Select(ms => new MockServerInfo(ms.Id, ms.ProjectId))
                .ToDictionaryAsync(ms => ms.Id, cancellationToken);
        }
        else
        {
            mockServerLookup = null;
        }

        // The lookups and paging that every module search shares.
        var globalContext = new GlobalSearchContext
        {
            request = request,
            projectIds = projectIds,
            query = query,
            skip = skip,
            limit = limit,
            cancellationToken = cancellationToken,
            projectLookup = projectLookup,
            specLookup = specLookup!,
            mockServerLookup = mockServerLookup!
        };

        var searchTasks = new List<Task<List<SearchResultDto>>>();

        // With no projects, only organization documents can still match, since every other category is tied
        // to a project.
        if (projectIds.Count > 0)
        {
            if (types.Contains(SearchEntityType.Project))
                searchTasks.Add(RunInScopeAsync<ProjectsDbContext>(globalContext.SearchProjects));

            var apiDesignTypes = new List<SearchEntityType>();
            if (types.Contains(SearchEntityType.ApiSpecification)) apiDesignTypes.Add(SearchEntityType.ApiSpecification);
            // Endpoint, schema and endpoint tag searches need the specification lookup, so they are
            // dropped when it was not loaded.
            if (types.Contains(SearchEntityType.Endpoint) && specLookup != null) apiDesignTypes.Add(SearchEntityType.Endpoint);
            if (types.Contains(SearchEntityType.Schema) && specLookup != null) apiDesignTypes.Add(SearchEntityType.Schema);
            if (types.Contains(SearchEntityType.EndpointTag) && specLookup != null) apiDesignTypes.Add(SearchEntityType.EndpointTag);
            if (apiDesignTypes.Count > 0)
                searchTasks.Add(RunInScopeAsync<ApiDesignDbContext>(
                    new ApiDesignSearchContext { apiDesignTypes = apiDesignTypes, globalContext = globalContext }.SearchApiDesign));

            if (types.Contains(SearchEntityType.TestSuite))
                searchTasks.Add(RunInScopeAsync<TestingDbContext>(globalContext.SearchTestSuites));

            // Whenever MockRule is requested inside this block the lookup was loaded, so the null
            // check only guards against the case where it was skipped.
            if (types.Contains(SearchEntityType.MockRule) && mockServerLookup != null)
                searchTasks.Add(RunInScopeAsync<MockServerDbContext>(globalContext.SearchMockRules));
        }

        if (types.Contains(SearchEntityType.OrganizationDoc))
            searchTasks.Add(RunInScopeAsync<IdentityDbContext>(globalContext.SearchOrgDocs));

        // The module searches run concurrently; if any one fails, the await rethrows and nothing
        // is cached.
        var results = await Task.WhenAll(searchTasks);
        var allResults = results.SelectMany(r => r).ToList();
        // The combined list is stored on the shared context before hasMore is computed with that
        // context's IsTypeLimitReached.
        globalContext.results = allResults;
        var hasMore = allResults.Any(globalContext.IsTypeLimitReached);
        // totalCount is the number of results gathered here, not a separate count of every match
        // in the databases.
        var totalCount = allResults.Count;

        var response = new SearchResultsDto(allResults, totalCount, request.Query, hasMore);
        // Size = 1 charges each response one unit against the cache's size limit, and the sliding
        // expiration renews the entry each time it is read within CacheDuration.
        cache.Set(cacheKey, response, new MemoryCacheEntryOptions
        {
            SlidingExpiration = CacheDuration,
            Size = 1
        });

        return response;
    }
}
