/*
 * Finds schemas whose name, description or searchable property names match a text query,
 * restricted to a caller-supplied set of specifications, and turns each hit into a search result
 * carrying project and specification details and a link. The two lookup dictionaries are only read
 * here, never changed.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Dashboard.Application.Queries.GlobalSearch;
using Qualetro.Modules.Dashboard.Contracts.Dtos;
using Qualetro.Modules.MockServer.Infrastructure.Data;
using Qualetro.Modules.MockServer.Infrastructure.Gateway;
using Qualetro.Modules.Monitoring.Infrastructure.Data;
using Qualetro.Modules.Projects.Contracts;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Modules.Testing.Infrastructure.Data;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Dashboard.Infrastructure.Handlers;

public partial class GlobalSearchQueryHandler : IQueryHandler<GlobalSearchQuery, SearchResultsDto>
{
    private static async Task<List<SearchResultDto>> SearchSchemasAsync(
        Dictionary<long, SpecInfo> specLookup,
        Dictionary<long, (Guid PublicId, string Name)> projectLookup,
        string query,
        ApiDesignDbContext dbContext,
        int skip,
        int limit,
        CancellationToken ct)
    {
        // The keys of the specification lookup are the only specifications searched, so schemas
        // from any other specification are never returned.
        var specIds = specLookup.Keys.ToList();
        // An empty lookup returns an empty list without querying the database.
        if (specIds.Count == 0)
            return [];

        // The pattern is used with a backslash as the LIKE escape character; name and description
        // are lowercased before matching, while property names are compared as stored.
        var pattern = BuildContainsPattern(query);

        // Deleted schemas and schemas with a branch are excluded; ordering by name before skip and
        // take keeps the pages consistent.
        var rows = await dbContext.Schemas
            .AsNoTracking()
            .Where(s => specIds.Contains(s.ApiSpecificationId)
                     && !s.IsDeleted
                     && s.BranchId == null
                     && (EF.Functions.Like(s.Name.ToLower(), pattern, @"\")
                         || (s.Description != null
                             && EF.Functions.Like(s.Description.ToLower(), pattern, @"\"))
                         || (s.SearchablePropertyNames != null
                             && EF.Functions.Like(s.SearchablePropertyNames, pattern, @"\"))))
            .OrderBy(s => s.Name)
            .Skip(skip)
            .Take(limit)
            .Select(s => new
            {
                s.PublicId,
                s.ApiSpecificationId,
                s.Name,
                s.Description,
                s.SearchablePropertyNames,
            })
            .ToListAsync(ct);

        return rows
            .Select(s =>
            {
                // The indexer cannot miss, because the query only kept schemas whose specification
                // id is a key here.
                var info = specLookup[s.ApiSpecificationId];
                projectLookup.TryGetValue(info.ProjectId, out var project);
                // A missing project leaves the tuple at its default, so the link falls back to the
                // "#schemas/{id}" form.
                var url = project != default
                    ? $"/projects/{project.PublicId}/api/specifications/{info.PublicId}/edit/schemas/{s.PublicId}"
                    : $"#schemas/{s.PublicId}";
                // With no project, the project name is null.
                return new SearchResultDto(
                    s.PublicId,
                    s.Name,
                    s.Description,
                    SearchResultKind.Schema,
                    project == default ? null : project.Name,
                    info.DisplayName,
                    info.BaseSlug,
                    info.Version,
                    url);
            })
            .ToList();
    }
}
