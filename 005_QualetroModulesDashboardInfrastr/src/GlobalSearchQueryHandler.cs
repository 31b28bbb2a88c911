/*
 * Searches projects, API specifications, endpoints, schemas, test suites, mock rules and
 * organization docs, each read from its own module DbContext, and maps matching rows to
 * SearchResultDto values. Each search method turns the query into an escaped LIKE contains-pattern
 * with BuildContainsPattern, filters its table, orders with OrderByMatchRelevance, and applies
 * skip and limit in the database. Only after ToListAsync does it label the matched field and
 * attach parent details in memory. Projects and docs are scoped by organization id, specs and test
 * suites by an optional project-id list, and endpoints, schemas and mock rules by the keys of the
 * spec or mock-server lookup passed in. Those lookups must therefore be built before the dependent
 * searches run, and projectLookup supplies each hit's project public id and name.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using MediatR;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.DependencyInjection;
using Qualetro.Modules.ApiDesign.Domain.Enums;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Dashboard.Application.Queries.GlobalSearch;
using Qualetro.Modules.Dashboard.Contracts.Dtos;
using Qualetro.Modules.Identity.Infrastructure.Data;
using Qualetro.Modules.MockServer.Infrastructure.Data;
using Qualetro.Modules.Projects.Domain.Enums;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Modules.Testing.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using DocumentationEntity = Qualetro.Modules.Documentation.Domain.Entities.Documentation;


namespace Qualetro.Modules.Dashboard.Infrastructure.Handlers;

public partial class GlobalSearchQueryHandler(
    IServiceScopeFactory scopeFactory,
    IMemoryCache cache)
    : IQueryHandler<GlobalSearchQuery, SearchResultsDto>
{
    /// <summary>
    /// Row kept in the spec lookup: Id is the dictionary key that limits endpoint and schema
    /// searches, PublicId becomes SpecId on those hits, and ProjectId leads to the project through
    /// projectLookup.
    /// </summary>
    private record SpecInfo(long Id, Guid PublicId, long ProjectId, string Name);
    /// <summary>
    /// Links a mock server to its project; SearchMockRulesAsync uses the lookup keys as the allowed
    /// server set and ProjectId to find the project fields.
    /// </summary>
    private record MockServerInfo(long Id, long ProjectId);

    /// <summary>
    /// Single backslash passed as the escape character to every EF.Functions.Like call here;
    /// BuildContainsPattern escapes wildcards with this same character, so the two must stay in
    /// step.
    /// </summary>
    private const string LikeEscapeChar = "\\";
    private static readonly TimeSpan CacheDuration = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Creates a DI scope, resolves the given DbContext, runs the action, and disposes the scope.
    /// Each parallel task uses this to avoid sharing a non-thread-safe DbContext.
    /// </summary>
    private async Task<List<SearchResultDto>> RunInScopeAsync<TDbContext>(
        Func<TDbContext, Task<List<SearchResultDto>>> action)
        where TDbContext : DbContext
    {
        // The using declaration disposes the scope, and with it the scoped DbContext, only after
        // the awaited action returns, so the query has finished before disposal.
        using var scope = scopeFactory.CreateScope();
        // GetRequiredService throws when TDbContext is not registered, so a missing registration
        // fails the search instead of passing null to the action.
        var dbContext = scope.ServiceProvider.GetRequiredService<TDbContext>();
        return await action(dbContext);
    }

    private static async Task<List<SearchResultDto>> SearchProjectsAsync(
        ProjectsDbContext dbContext,
        long orgId,
        string query,
        int skip,
        int limit,
        CancellationToken ct)
    {
        var pattern = BuildContainsPattern(query);
        // Studio projects are left out; the enum is cast to int once and compared as an int inside
        // the query.
        var studioProjectType = (int)ProjectType.Studio;
        // A null description is coalesced to an empty string, which a %text% pattern never
        // matches. The label is 'name' when the name contains the query case-insensitively,
        // otherwise 'description'.
        return await dbContext.Projects
            .Where(p => !p.IsDeleted && p.OrganizationId == orgId && (int)p.Type != studioProjectType
                && (EF.Functions.Like(p.Name, pattern, LikeEscapeChar)
                    || EF.Functions.Like(p.Description ?? "", pattern, LikeEscapeChar)))
            .OrderByMatchRelevance(query).Skip(skip).Take(limit)
            .Select(p => new SearchResultDto(p.PublicId, SearchEntityType.Project,
                p.Name, p.Description, null,
                p.Name.Contains(query, StringComparison.OrdinalIgnoreCase) ? "name" : "description", null, null,
                null, null, Array.Empty<string>()))
            .ToListAsync(ct);
    }

    private static async Task<List<SearchResultDto>> SearchApiSpecsAsync(
        ApiDesignDbContext dbContext,
        List<long>? projectIds,
        Dictionary<long, (Guid PublicId, string Name)> projectLookup,
        string query,
        int skip,
        int limit,
        CancellationToken ct)
    {
        var pattern = BuildContainsPattern(query);
        // A null projectIds means no project restriction; otherwise only specs whose ProjectId is
        // in the list are searched.
        var results = await dbContext.ApiSpecifications
            .Where(s => !s.IsDeleted && (projectIds == null || projectIds.Contains(s.ProjectId))
                && (EF.Functions.Like(s.Name, pattern, LikeEscapeChar)
                    || EF.Functions.Like(s.Version ?? "", pattern, LikeEscapeChar)
                    || EF.Functions.Like(s.Description ?? "", pattern, LikeEscapeChar)))
            .OrderByMatchRelevance(query).Skip(skip).Take(limit)
            .Select(s => new { s.Id, s.PublicId, s.ProjectId, s.Name, s.Version, s.Description })
            .ToListAsync(ct);

        // A ProjectId missing from projectLookup yields the default tuple, so the project fields
        // come out as Guid.Empty and null.
        return results.Select(s =>
        {
            var project = projectLookup.GetValueOrDefault(s.ProjectId);
            // The subtitle is the version prefixed with 'v', e.g. '2.1' gives 'v2.1' and a null
            // version gives just 'v'. The version is passed as the secondary field, so a
            // version-only match is labelled 'secondary'.
            return new SearchResultDto(s.PublicId, SearchEntityType.ApiSpecification,
                s.Name, $"v{s.Version}", s.Description,
                DetermineMatchedField(s.Name, s.Version, s.Description, query),
                project.PublicId, project.Name,
                SpecId: s.PublicId, HttpMethod: null, Tags: Array.Empty<string>());
        }).ToList();
    }

    private static async Task<List<SearchResultDto>> SearchEndpointsAsync(
        ApiDesignDbContext dbContext,
        Dictionary<long, SpecInfo> specLookup,
        Dictionary<long, (Guid PublicId, string Name)> projectLookup,
        string query,
        int skip,
        int limit,
        CancellationToken ct)
    {
        // Only endpoints of specs present in specLookup are searched; an empty lookup gives an
        // empty id list and so no results.
        var specIds = specLookup.Keys.ToList();
        var pattern = BuildContainsPattern(query);

        // Tags are stored as JSON array text and matched here as raw text, so the pattern is
        // tested against the whole serialized array.
        var endpoints = await dbContext.Endpoints
            .Where(e => !e.IsDeleted && specIds.Contains(e.ApiSpecificationId)
                && (EF.Functions.Like(e.Path, pattern, LikeEscapeChar)
                    || EF.Functions.Like(e.Summary ?? "", pattern, LikeEscapeChar)
                    || EF.Functions.Like(e.OperationId ?? "", pattern, LikeEscapeChar)
                    || EF.Functions.Like(e.Tags ?? "", pattern, LikeEscapeChar)))
            .OrderByMatchRelevance(query).Skip(skip).Take(limit)
            .Select(e => new { e.Id, e.PublicId, e.ApiSpecificationId, e.Method, e.Path, e.Summary, e.OperationId, e.Tags })
            .ToListAsync(ct);

        return endpoints.Select(e =>
        {
            // An endpoint whose spec is not in the lookup gets default project fields and
            // Guid.Empty as SpecId.
            var spec = specLookup.TryGetValue(e.ApiSpecificationId, out var si) ? si : null;
            var project = spec != null ? projectLookup.GetValueOrDefault(spec.ProjectId) : default;
            // Tags text is parsed as a JSON string array; a null or empty column gives an empty
            // array, and text that is not a valid JSON string array makes Deserialize throw, which
            // fails the whole search.
            var tags = !string.IsNullOrEmpty(e.Tags) ? JsonSerializer.Deserialize<string[]>(e.Tags) : null;
            // The subtitle falls back to OperationId when Summary is null; HttpMethod is the
            // Method enum member name lowercased.
            return new SearchResultDto(e.PublicId, SearchEntityType.Endpoint,
                e.Path, e.Summary ?? e.OperationId, null,
                DetermineEndpointMatchedField(e.Path, e.Summary, e.OperationId, e.Tags, query),
                project.PublicId, project.Name,
                SpecId: spec?.PublicId ?? Guid.Empty,
                HttpMethod: e.Method.ToString().ToLowerInvariant(), Tags: tags ?? Array.Empty<string>());
        }).ToList();
    }

    private static async Task<List<SearchResultDto>> SearchSchemasAsync(
        ApiDesignDbContext dbContext,
        Dictionary<long, SpecInfo> specLookup,
        Dictionary<long, (Guid PublicId, string Name)> projectLookup,
        string query,
        int skip,
        int limit,
        CancellationToken ct)
    {
        // Like the endpoint search, the allowed spec ids come only from the keys of specLookup.
        var specIds = specLookup.Keys.ToList();
        var pattern = BuildContainsPattern(query);

        // SearchablePropertyNames is treated as space-separated property names, which the split
        // below relies on.
        var schemas = await dbContext.Schemas
            .Where(s => !s.IsDeleted && specIds.Contains(s.ApiSpecificationId)
                && (EF.Functions.Like(s.Name, pattern, LikeEscapeChar)
                    || EF.Functions.Like(s.Description ?? "", pattern, LikeEscapeChar)
                    || EF.Functions.Like(s.SearchablePropertyNames ?? "", pattern, LikeEscapeChar)))
            .OrderByMatchRelevance(query).Skip(skip).Take(limit)
            .Select(s => new { s.Id, s.PublicId, s.ApiSpecificationId, s.Name, s.Description, s.SearchablePropertyNames })
            .ToListAsync(ct);

        return schemas.Select(s =>
        {
            var spec = specLookup.TryGetValue(s.ApiSpecificationId, out var si) ? si : null;
            var project = spec != null ? projectLookup.GetValueOrDefault(spec.ProjectId) : default;
            var matchedField = DetermineSchemaMatchedField(s.Name, s.Description, s.SearchablePropertyNames, query);

            string? contextLabel = null;
            // A context label is built only when the match came from property names and not from
            // name or description.
            if (matchedField == "property" && s.SearchablePropertyNames != null)
            {
                // Lists at most three property names that contain the query, e.g. query 'id' over
                // 'userId name orderId' gives 'matches field: userId, orderId'.
                var matchingProps = s.SearchablePropertyNames
                    .Split(' ', StringSplitOptions.RemoveEmptyEntries)
                    .Where(p => p.Contains(query, StringComparison.OrdinalIgnoreCase))
                    .Take(3).ToList();
                // The count can be zero when the query spans a space, e.g. 'id na' matches 'userId
                // name' as a whole but no single token, leaving the label null.
                if (matchingProps.Count > 0)
                    contextLabel = $"matches field: {string.Join(", ", matchingProps)}";
            }

            return new SearchResultDto(s.PublicId, SearchEntityType.Schema,
                s.Name, contextLabel, s.Description, matchedField,
                project.PublicId, project.Name,
                SpecId: spec?.PublicId ?? Guid.Empty, HttpMethod: null, Tags: Array.Empty<string>());
        }).ToList();
    }

    private static async Task<List<SearchResultDto>> SearchTestSuitesAsync(
        TestingDbContext dbContext,
        List<long>? projectIds,
        Dictionary<long, (Guid PublicId, string Name)> projectLookup,
        string query,
        int skip,
        int limit,
        CancellationToken ct)
    {
        var pattern = BuildContainsPattern(query);
        // Same project scoping as the spec search: a null projectIds searches every project.
        var results = await dbContext.TestSuites
            .Where(t => !t.IsDeleted && (projectIds == null || projectIds.Contains(t.ProjectId))
                && (EF.Functions.Like(t.Name, pattern, LikeEscapeChar)
                    || EF.Functions.Like(t.Description ?? "", pattern, LikeEscapeChar)
                    || EF.Functions.Like(t.Tags ?? "", pattern, LikeEscapeChar)))
            .OrderByMatchRelevance(query).Skip(skip).Take(limit)
            .Select(t => new { t.Id, t.PublicId, t.ProjectId, t.Name, t.Description, t.Tags })
            .ToListAsync(ct);

        return results.Select(t =>
        {
            var project = projectLookup.GetValueOrDefault(t.ProjectId);
            var tags = !string.IsNullOrEmpty(t.Tags) ? JsonSerializer.Deserialize<string[]>(t.Tags) : null;
            // Tags text is passed as the secondary field, so a tags-only match is labelled
            // 'secondary'; SpecId and HttpMethod stay null.
            return new SearchResultDto(t.PublicId, SearchEntityType.TestSuite,
                t.Name, null, t.Description,
                DetermineMatchedField(t.Name, t.Tags, t.Description, query),
                project.PublicId, project.Name, SpecId: null, HttpMethod: null, Tags: tags ?? Array.Empty<string>());
        }).ToList();
    }

    private static async Task<List<SearchResultDto>> SearchMockRulesAsync(
        MockServerDbContext dbContext,
        Dictionary<long, MockServerInfo> mockServerLookup,
        Dictionary<long, (Guid PublicId, string Name)> projectLookup,
        string query,
        int skip,
        int limit,
        CancellationToken ct)
    {
        var mockServerIds = mockServerLookup.Keys.ToList();
        var pattern = BuildContainsPattern(query);

        // Rules are filtered on IsActive rather than a deletion flag, and only within mock servers
        // whose ids are keys of mockServerLookup.
        var rules = await dbContext.MockRules
            .Where(r => r.IsActive && mockServerIds.Contains(r.MockServerId)
                && (EF.Functions.Like(r.Name, pattern, LikeEscapeChar)
                    || EF.Functions.Like(r.Description ?? "", pattern, LikeEscapeChar)
                    || EF.Functions.Like(r.Tags ?? "", pattern, LikeEscapeChar)))
            .OrderByMatchRelevance(query).Skip(skip).Take(limit)
            .Select(r => new { r.Id, r.PublicId, r.MockServerId, r.Name, r.Description, r.Tags })
            .ToListAsync(ct);

        return rules.Select(r =>
        {
            // A rule whose server is missing from the lookup gets default project fields.
            var ms = mockServerLookup.TryGetValue(r.MockServerId, out var mi) ? mi : null;
            var project = ms != null ? projectLookup.GetValueOrDefault(ms.ProjectId) : default;
            var tags = !string.IsNullOrEmpty(r.Tags) ? JsonSerializer.Deserialize<string[]>(r.Tags) : null;
            return new SearchResultDto(r.PublicId, SearchEntityType.MockRule,
                r.Name, null, r.Description,
                DetermineMatchedField(r.Name, r.Tags, r.Description, query),
                project.PublicId, project.Name, SpecId: null, HttpMethod: null, Tags: tags ?? Array.Empty<string>());
        }).ToList();
    }

    private static async Task<List<SearchResultDto>> SearchOrganizationDocsAsync(
        IdentityDbContext dbContext,
        long orgId,
        string query,
        int skip,
        int limit,
        CancellationToken ct)
    {
        var pattern = BuildContainsPattern(query);
        // Docs are scoped by organization only, and no project or spec fields are filled in on
        // their results.
        var docs = await dbContext.OrganizationDocs
            .Where(d => !d.IsDeleted && d.OrganizationId == orgId
                && (EF.Functions.Like(d.Title, pattern, LikeEscapeChar)
                    || EF.Functions.Like(d.Slug, pattern, LikeEscapeChar)
                    || EF.Functions.Like(d.Content ?? "", pattern, LikeEscapeChar)))
            .OrderByMatchRelevance(query).Skip(skip).Take(limit)
            .Select(d => new { d.PublicId, d.Title, d.Slug, d.Content })
            .ToListAsync(ct);

        return docs.Select(d =>
        {
            var matchedField = DetermineDocMatchedField(d.Title, d.Slug, d.Content, query);
            // The slug is used as the subtitle and the content is reduced to an excerpt by
            // TruncateContent with a 100-character cap.
            return new SearchResultDto(d.PublicId, SearchEntityType.OrganizationDoc,
                d.Title, d.Slug, TruncateContent(d.Content, query, 100), matchedField, null, null,
                null, null, Array.Empty<string>());
        }).ToList();
    }

    private static async Task<List<SearchResultDto>> SearchEndpointTagsAsync(
        ApiDesignDbContext dbContext,
        Dictionary<long, SpecInfo> specLookup,
        Dictionary<long, (Guid PublicId, string Name)> projectLookup,
        string query,
        int skip,
        int limit,
        CancellationToken ct)
    {
        var specIds = specLookup.Keys.ToList();
        var pattern = BuildContainsPattern(query);

        // Tag-only variant of the endpoint search: only the tags column is matched, the field is
        // always labelled 'tags', and HttpMethod is left null.
        var endpoints = await dbContext.Endpoints
            .Where(e => !e.IsDeleted && specIds.Contains(e.ApiSpecificationId)
                && EF.Functions.Like(e.Tags ?? "", pattern, LikeEscapeChar))
            .OrderByMatchRelevance(query).Skip(skip).Take(limit)
            .Select(e => new { e.Id, e.PublicId, e.ApiSpecificationId, e.Path, e.Summary, e.Tags })
            .ToListAsync(ct);

        return endpoints.Select(e =>
        {
            var spec = specLookup.TryGetValue(e.ApiSpecificationId, out var si) ? si : null;
            var project = spec != null ? projectLookup.GetValueOrDefault(spec.ProjectId) : default;
            var tags = !string.IsNullOrEmpty(e.Tags) ? JsonSerializer.Deserialize<string[]>(e.Tags) : null;
            return new SearchResultDto(e.PublicId, SearchEntityType.Endpoint,
                e.Path, e.Summary, null, "tags",
                project.PublicId, project.Name,
                SpecId: spec?.PublicId ?? Guid.Empty, HttpMethod: null, Tags: tags ?? Array.Empty<string>());
        }).ToList();
    }

    /// <summary>
    /// Lowercases the query and escapes LIKE wildcards, e.g. '50%_Off' becomes '%50\%\_off%'. Only
    /// the pattern is lowercased, not the column values, so whether upper-case text matches depends
    /// on the database collation.
    /// </summary>
    internal static string BuildContainsPattern(string query)
    {
        // Escape backslashes FIRST so that subsequent ``\%`` insertions
        // aren't double-escaped. Also escape ``[``.
        var escaped = query.ToLowerInvariant()
            .Replace(LikeEscapeChar, LikeEscapeChar + LikeEscapeChar)  // \ → \\
            .Replace("%", LikeEscapeChar + "%")                       // % → \%
            .Replace("_", LikeEscapeChar + "_")                       // _ → \_
            .Replace("[", LikeEscapeChar + "[");                      // [ → \[
        // The leading and trailing % make the pattern a substring match anywhere in the column.
        return $"%{escaped}%";
    }

    /// <summary>
    /// Builds a snippet around the first case-insensitive match of the query. For a match at index
    /// 100 in 500 characters with a 4-character query, start is 70 and end is 174, and '...' is
    /// added on both sides.
    /// </summary>
    private static string? TruncateContent(string? content, string query, int maxLength)
    {
        if (string.IsNullOrEmpty(content)) return null;
        var idx = content.IndexOf(query, StringComparison.OrdinalIgnoreCase);
        // When the query is not found in the content, e.g. because the hit was on title or slug,
        // the first maxLength characters are returned, plus '...' when longer.
        if (idx == -1)
            return content.Length <= maxLength ? content : content[..maxLength] + "...";

        // The window keeps 30 characters before the match and 70 after it, clamped to the content
        // bounds, so maxLength does not apply on this path.
        var start = Math.Max(0, idx - 30);
        var end = Math.Min(content.Length, idx + query.Length + 70);
        var excerpt = content[start..end];
        if (start > 0) excerpt = "..." + excerpt;
        if (end < content.Length) excerpt += "...";
        return excerpt;
    }

    /// <summary>
    /// Checks title, slug and content in that order and returns the first that contains the query;
    /// 'title' is the fallback when none does.
    /// </summary>
    private static string DetermineDocMatchedField(string title, string slug, string? content, string query)
    {
        if (title.Contains(query, StringComparison.OrdinalIgnoreCase)) return "title";
        if (slug.Contains(query, StringComparison.OrdinalIgnoreCase)) return "slug";
        if (content?.Contains(query, StringComparison.OrdinalIgnoreCase) == true) return "content";
        return "title";
    }

    /// <summary>
    /// Generic label picker used by specs, test suites and mock rules, which pass version or tags
    /// as the secondary value; the order is name, secondary, description, with 'name' as the
    /// fallback.
    /// </summary>
    private static string DetermineMatchedField(string name, string? secondary, string? description, string query)
    {
        if (name?.Contains(query, StringComparison.OrdinalIgnoreCase) == true) return "name";
        if (secondary?.Contains(query, StringComparison.OrdinalIgnoreCase) == true) return "secondary";
        if (description?.Contains(query, StringComparison.OrdinalIgnoreCase) == true) return "description";
        return "name";
    }

    /// <summary>
    /// The order is name, description, then property names, so a schema whose name and properties
    /// both match is labelled 'name' and gets no context label.
    /// </summary>
    private static string DetermineSchemaMatchedField(string name, string? description, string? propertyNames, string query)
    {
        if (name.Contains(query, StringComparison.OrdinalIgnoreCase)) return "name";
        if (description?.Contains(query, StringComparison.OrdinalIgnoreCase) == true) return "description";
        if (propertyNames?.Contains(query, StringComparison.OrdinalIgnoreCase) == true) return "property";
        return "name";
    }

    /// <summary>
    /// The order is path, summary, operationId, tags, with 'path' as the fallback when no field
    /// contains the query in memory.
    /// </summary>
    private static string DetermineEndpointMatchedField(string path, string? summary, string? operationId, string? tags, string query)
    {
        if (path.Contains(query, StringComparison.OrdinalIgnoreCase)) return "path";
        if (summary?.Contains(query, StringComparison.OrdinalIgnoreCase) == true) return "summary";
        if (operationId?.Contains(query, StringComparison.OrdinalIgnoreCase) == true) return "operationId";
        if (tags?.Contains(query, StringComparison.OrdinalIgnoreCase) == true) return "tags";
        return "path";
    }
}
