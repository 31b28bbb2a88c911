/*
 * Runs a dashboard-wide text search over API specifications, their endpoints and mock servers,
 * reading from three separate database contexts. Handle first loads every project into an
 * in-memory lookup keyed by database id, and then loads the specs and mock servers it needs the
 * same way. These lookups limit which rows each search may return and supply the project and spec
 * names that result rows show, since the contexts are queried separately. Each of the three search
 * methods then runs its own paged LIKE query and maps rows to SearchResultDto. Specs must be
 * loaded before mock servers, because mock server entries take their spec name from the spec
 * lookup.
 */
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Dashboard.Application.Queries.GlobalSearch;
using Qualetro.Modules.Dashboard.Contracts.Dtos;
using Qualetro.Modules.MockServer.Domain.Enums;
using Qualetro.Modules.MockServer.Infrastructure.Data;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Dashboard.Infrastructure.Handlers;

public partial class GlobalSearchQueryHandler(
    ProjectsDbContext projectsDbContext,
    ApiDesignDbContext apiDesignDbContext,
    MockServerDbContext mockServerDbContext) : IQueryHandler<GlobalSearchQuery, SearchResultsDto>
{
    public async Task<SearchResultsDto> Handle(GlobalSearchQuery request, CancellationToken ct)
    {
        // The query is lowercased once here, and every search compares it against lowercased
        // columns, so matching ignores case.
        var normalizedQuery = request.Query.ToLowerInvariant();
        // A query shorter than two characters, such as "a", returns an empty result without
        // touching any database.
        if (normalizedQuery.Length < 2)
        {
            return new SearchResultsDto();
        }

        // A null or blank category string means no filter, so all three categories are searched.
        // Entries are trimmed and empty ones dropped, so "specs, ,endpoints" yields two entries.
        var categories = string.IsNullOrWhiteSpace(request.Categories)
            ? null
            : request.Categories.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        // Names are compared ignoring case. A list that names only unknown categories turns all
        // three flags off.
        var includeSpecs = categories is null || categories.Contains(SearchCategories.Specs, StringComparer.OrdinalIgnoreCase);
        var includeEndpoints = categories is null || categories.Contains(SearchCategories.Endpoints, StringComparer.OrdinalIgnoreCase);
        var includeMockServers = categories is null || categories.Contains(SearchCategories.MockServers, StringComparer.OrdinalIgnoreCase);

        // Every project is read, not only matching ones, because any spec, endpoint or mock server
        // result may need its project's public id and name.
        var projectInfoLookup = await projectsDbContext.Projects
            .OrderBy(p => p.Name)
            .Select(p => new
            {
                ProjectId = p.Id,
                ProjectPublicId = p.PublicId,
                p.Name
            })
            .AsNoTracking()
            .ToDictionaryAsync(p => p.ProjectId, ct);

        // Reduced to a named tuple so the search methods share one plain type. Ids missing from it
        // later fall back to (Guid.Empty, empty string).
        var projectLookup = projectInfoLookup.ToDictionary(
            kvp => kvp.Key,
            kvp => (kvp.Value.ProjectPublicId, kvp.Value.Name));

        // For example, Skip -5 becomes 0, Limit 0 becomes 1 and Limit 500 becomes 100. The same
        // skip and limit apply to each category on its own, so one page can hold up to 300
        // results.
        var skip = Math.Max(0, request.Skip);
        var limit = Math.Clamp(request.Limit, 1, 100);

        // Both lookups start empty, so a category that is not loaded gives its search an empty id
        // set, and that search returns no rows.
        var specLookup = new Dictionary<long, SpecInfo>();
        var mockServerLookup = new Dictionary<long, MockServerInfo>();

        // Endpoints need the spec lookup too: its keys are the spec ids that endpoints are
        // filtered by, and its entries supply each endpoint's spec name and project.
        if (includeSpecs || includeEndpoints)
        {
            var specInfoLookup = await apiDesignDbContext.ApiSpecifications
                .OrderBy(a => a.Name)
                .Select(a => new
                {
                    ApiSpecificationId = a.Id,
                    ApiSpecificationPublicId = a.PublicId,
                    a.ProjectId,
                    a.Name,
                    a.Format
                })
                .AsNoTracking()
                .ToDictionaryAsync(a => a.ApiSpecificationId, ct);

            specLookup = specInfoLookup.ToDictionary(
                kvp => kvp.Key,
                kvp =>
                {
                    // A spec whose project is not in projectLookup gets Guid.Empty and an empty
                    // project name instead of failing.
                    var (projectPublicId, projectName) = projectLookup.GetValueOrDefault(
                        kvp.Value.ProjectId,
                        (Guid.Empty, string.Empty));
                    return new SpecInfo(
                        kvp.Value.ApiSpecificationPublicId,
                        kvp.Value.Name,
                        kvp.Value.Format,
                        kvp.Value.ProjectId,
                        projectPublicId,
                        projectName);
                });
        }

        // Mock servers are loaded only when their category is requested. Otherwise
        // mockServerLookup stays empty and their search returns nothing.
        if (includeMockServers)
        {
            var mockServerInfoLookup = await mockServerDbContext.MockServers
                .OrderBy(m => m.Name)
                .Select(m => new
                {
                    m.Id,
                    m.PublicId,
                    m.ProjectId,
                    m.ApiSpecificationId,
                    m.Name,
                    m.Status
                })
                .AsNoTracking()
                .ToDictionaryAsync(m => m.Id, ct);

            mockServerLookup = mockServerInfoLookup.ToDictionary(
                kvp => kvp.Key,
                kvp =>
                {
                    var (projectPublicId, projectName) = projectLookup.GetValueOrDefault(
                        kvp.Value.ProjectId,
                        (Guid.Empty, string.Empty));
                    // specName stays null when the server has no spec. It is also null when the
                    // spec lookup was never filled because only mock servers were requested.
                    string? specName = null;

                    if (kvp.Value.ApiSpecificationId.HasValue &&
                        specLookup.TryGetValue(kvp.Value.ApiSpecificationId.Value, out var spec))
                    {
                        specName = spec.Name;
                    }

                    return new MockServerInfo(
                        kvp.Value.PublicId,
                        kvp.Value.Name,
                        kvp.Value.Status,
                        kvp.Value.ApiSpecificationId,
                        specName,
                        kvp.Value.ProjectId,
                        projectPublicId,
                        projectName);
                });
        }

        var specs = await SearchSpecsAsync(
            specLookup,
            projectLookup,
            normalizedQuery,
            includeSpecs,
            includeEndpoints,
            skip,
            limit,
            ct);

        // This search runs whenever specs were loaded, even if only specs were requested. In that
        // case its rows are dropped below by the includeEndpoints check.
        var endpoints = await SearchEndpointsAsync(
            specLookup,
            projectLookup,
            normalizedQuery,
            apiDesignDbContext,
            skip,
            limit,
            ct);

        var mockServers = await SearchMockServersAsync(
            mockServerLookup,
            projectLookup,
            normalizedQuery,
            mockServerDbContext,
            skip,
            limit,
            ct);

        // TotalCount is the number of items returned on this page, not the
        // number of all matches in the database.
        var results = new SearchResultsDto
        {
            Specs = includeSpecs ? specs : [],
            Endpoints = includeEndpoints ? endpoints : [],
            MockServers = includeMockServers ? mockServers : [],
            TotalCount = (includeSpecs ? specs.Count : 0) + (includeEndpoints ? endpoints.Count : 0) + (includeMockServers ? mockServers.Count : 0),
            Skip = skip,
            Limit = limit
        };

        return results;
    }

    /// <summary>
    /// Per-spec data cached in specLookup under the spec's database id. It carries the project id
    /// plus the resolved project public id and name.
    /// </summary>
    private record SpecInfo(
        Guid PublicId,
        string Name,
        string Format,
        long ProjectId,
        Guid ProjectPublicId,
        string ProjectName);

    /// <summary>
    /// Per-server data cached in mockServerLookup. It carries the resolved spec name and project
    /// details that the search results report.
    /// </summary>
    private record MockServerInfo(
        Guid PublicId,
        string Name,
        MockServerStatus Status,
        long? ApiSpecificationId,
        string? SpecName,
        long ProjectId,
        Guid ProjectPublicId,
        string ProjectName);

#pragma warning disable S3358
    /// <summary>
    /// Returns no rows unless specs were requested and at least one spec was loaded. Otherwise it
    /// returns one page of matching, non-deleted specs ordered by name.
    /// </summary>
    private async Task<List<SearchResultDto>> SearchSpecsAsync(
        Dictionary<long, SpecInfo> specLookup,
        Dictionary<long, (Guid ProjectPublicId, string Name)> projectLookup,
        string query,
        bool includeSpecs,
        bool includeEndpoints,
        int skip,
        int limit,
        CancellationToken ct)
    {
        if (!includeSpecs || specLookup.Count == 0)
        {
            return [];
        }

        // Only ids present in the lookup are eligible. The list is used inside the query, where
        // Contains becomes a membership test in SQL.
        var specIds = specLookup.Keys.ToList();

        var pattern = BuildContainsPattern(query);
        // LIKE uses backslash as the escape character against lowercased columns. A row matches if
        // its name, description or format contains the query, and a null description or format is
        // simply skipped.
        var specs = await apiDesignDbContext.ApiSpecifications
            .AsNoTracking()
            .Where(a => specIds.Contains(a.Id) &&
                        !a.IsDeleted &&
                        (EF.Functions.Like(a.Name.ToLower(), pattern, "\\") ||
                         (a.Description != null && EF.Functions.Like(a.Description.ToLower(), pattern, "\\")) ||
                         (a.Format != null && EF.Functions.Like(a.Format.ToLower(), pattern, "\\"))))
            .OrderBy(a => a.Name)
            .Skip(skip)
            .Take(limit)
            .Select(a => new
            {
                a.PublicId,
                a.ProjectId,
                a.Name,
                a.Description,
                a.Format
            })
            .ToListAsync(ct);

        var results = specs.Select(spec =>
        {
            // Falls back to Guid.Empty and an empty name when the spec's project was not loaded.
            var (projectPublicId, projectName) = projectLookup.GetValueOrDefault(
                spec.ProjectId,
                (Guid.Empty, string.Empty));
            // Spec rows carry no metadata. Their format sits in the position that endpoint rows
            // fill with the HTTP method.
            return new SearchResultDto(
                SearchResultType.Spec,
                spec.PublicId,
                projectPublicId,
                projectName,
                spec.Name,
                spec.Description,
                null,
                spec.Format,
                SearchCategories.Specs,
                null);
        }).ToList();

        return results;
    }
#pragma warning restore S3358

#pragma warning disable S3358
    /// <summary>
    /// Returns one page of non-deleted endpoints without a branch, limited to loaded spec ids and
    /// ordered by path. A match on path, summary, operation id or tags counts.
    /// </summary>
    private static async Task<List<SearchResultDto>> SearchEndpointsAsync(
        Dictionary<long, SpecInfo> specLookup,
        Dictionary<long, (Guid ProjectPublicId, string Name)> projectLookup,
        string query,
        ApiDesignDbContext dbContext,
        int skip,
        int limit,
        CancellationToken ct)
    {
        var specIds = specLookup.Keys.ToList();
        // An empty spec lookup means nothing was loaded, so no query is sent.
        if (specIds.Count == 0)
        {
            return [];
        }

        var pattern = BuildContainsPattern(query);
        // BranchId == null keeps only endpoints that belong to no branch.
        var endpoints = await dbContext.Endpoints
            .AsNoTracking()
            .Where(e => specIds.Contains(e.ApiSpecificationId) &&
                        !e.IsDeleted &&
                        e.BranchId == null &&
                        (EF.Functions.Like(e.Path.ToLower(), pattern, "\\") ||
                         (e.Summary != null && EF.Functions.Like(e.Summary.ToLower(), pattern, "\\")) ||
                         (e.OperationId != null && EF.Functions.Like(e.OperationId.ToLower(), pattern, "\\")) ||
                         (e.Tags != null && EF.Functions.Like(e.Tags.ToLower(), pattern, "\\"))))
            .OrderBy(e => e.Path)
            .Skip(skip)
            .Take(limit)
            .Select(e => new
            {
                e.PublicId,
                e.ApiSpecificationId,
                e.Path,
                e.Method,
                e.Summary,
                e.OperationId,
                e.Tags
            })
            .ToListAsync(ct);

        var results = endpoints.Select(endpoint =>
        {
            // spec is null when the endpoint's spec is not in the lookup. Its metadata name is
            // then null, and project key 0 is looked up, which falls back to empty values unless a
            // project has id 0.
            var spec = specLookup.GetValueOrDefault(endpoint.ApiSpecificationId);
            var metadata = BuildEndpointMetadata(
                endpoint.ApiSpecificationId,
                spec);

            var (projectPublicId, projectName) = projectLookup.GetValueOrDefault(
                spec?.ProjectId ?? 0,
                (Guid.Empty, string.Empty));
            // The path fills both the title position and the position after the description. The
            // method's text takes the slot that specs use for format.
            return new SearchResultDto(
                SearchResultType.Endpoint,
                endpoint.PublicId,
                projectPublicId,
                projectName,
                endpoint.Path,
                endpoint.Summary,
                endpoint.Path,
                endpoint.Method.ToString(),
                SearchCategories.Endpoints,
                metadata);
        }).ToList();

        return results;
    }
#pragma warning restore S3358

#pragma warning disable S3358
    /// <summary>
    /// Returns one page of non-deleted mock servers from the loaded set, ordered by name, whose
    /// name or description contains the query.
    /// </summary>
    private static async Task<List<SearchResultDto>> SearchMockServersAsync(
        Dictionary<long, MockServerInfo> mockServerLookup,
        Dictionary<long, (Guid ProjectPublicId, string Name)> projectLookup,
        string query,
        MockServerDbContext dbContext,
        int skip,
        int limit,
        CancellationToken ct)
    {
        // An empty lookup means mock servers were not requested or none exist, so no query is
        // sent.
        if (mockServerLookup.Count == 0)
        {
            return [];
        }

        var mockServerIds = mockServerLookup.Keys.ToList();

        var pattern = BuildContainsPattern(query);
        var mockServers = await dbContext.MockServers
            .AsNoTracking()
            .Where(m => mockServerIds.Contains(m.Id) &&
                        !m.IsDeleted &&
                        (EF.Functions.Like(m.Name.ToLower(), pattern, "\\") ||
                         (m.Description != null && EF.Functions.Like(m.Description.ToLower(), pattern, "\\"))))
            .OrderBy(m => m.Name)
            .Skip(skip)
            .Take(limit)
            .Select(m => new
            {
                m.Id,
                m.PublicId,
                m.ProjectId,
                m.Name,
                m.Description,
                m.Status
            })
            .ToListAsync(ct);

        var results = mockServers.Select(mockServer =>
        {
            // The fallback applies only if the id is missing from the lookup. It reports status
            // Stopped, no spec and an empty project. Since the query takes its ids from the lookup
            // keys, the lookup normally holds the id.
            var info = mockServerLookup.GetValueOrDefault(
                mockServer.Id,
                new MockServerInfo(
                    mockServer.PublicId,
                    mockServer.Name,
                    MockServerStatus.Stopped,
                    null,
                    null,
                    mockServer.ProjectId,
                    Guid.Empty,
                    string.Empty));

            // Status is sent as its enum name, and the spec id and name may each be null.
            var metadata = new Dictionary<string, object?>
            {
                ["status"] = info.Status.ToString(),
                ["apiSpecificationId"] = info.ApiSpecificationId,
                ["apiSpecificationName"] = info.SpecName
            };

            return new SearchResultDto(
                SearchResultType.MockServer,
                mockServer.PublicId,
                info.ProjectPublicId,
                info.ProjectName,
                mockServer.Name,
                mockServer.Description,
                null,
                null,
                SearchCategories.MockServers,
                metadata);
        }).ToList();

        return results;
    }
#pragma warning restore S3358

    /// <summary>
    /// The spec id is always included, while the name is null when the spec was not found in the
    /// lookup.
    /// </summary>
    private static Dictionary<string, object?> BuildEndpointMetadata(long apiSpecId, SpecInfo? spec)
    {
        return new Dictionary<string, object?>
        {
            ["apiSpecificationId"] = apiSpecId,
            ["apiSpecificationName"] = spec?.Name
        };
    }
}
