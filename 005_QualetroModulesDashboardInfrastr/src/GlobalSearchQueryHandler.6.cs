/*
 * Runs two paged text searches for a global search handler and turns the hits into SearchResultDto
 * values. Mock rules are searched only within the mock servers in the supplied lookup. Their scope
 * and tenant come from the mock-server and project lookups. Organization docs are searched by name
 * within one organization. Each search filters out deleted rows and sorts by name before applying
 * skip and limit.
 */
using MediatR;
using Qualetro.Modules.Dashboard.Application.Queries.GlobalSearch;
using Qualetro.Modules.Dashboard.Contracts.Dtos;
using Qualetro.Modules.Identity.Infrastructure.Data;
using Qualetro.Shared;
using Qualetro.Shared.CQRS;
using Qualetro.Modules.MockServer.Infrastructure.Data;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace Qualetro.Modules.Dashboard.Infrastructure.Handlers;

public partial class GlobalSearchQueryHandler : IQueryHandler<GlobalSearchQuery, SearchResultsDto>
{
    /// <summary>
    /// Returns mock rules whose name, path pattern or description contains the query, limited to
    /// the mock servers in the lookup. The project lookup must hold an entry for each server's
    /// ProjectId.
    /// </summary>
    private static async Task<List<SearchResultDto>> SearchMockRules(Dictionary<long, MockServerInfo> mockServerLookup,
        Dictionary<long, (Guid ProjectId, string TenantId)> projectLookup,
        string query,
        MockServerDbContext dbContext,
        int skip,
        int limit,
        CancellationToken ct)
    {
        var mockServerIds = mockServerLookup.Keys.ToList();
        // Returns early with no results when there are no mock servers, so no query is sent with
        // an empty id list.
        if (mockServerIds.Count == 0)
            return [];

        var pattern = BuildContainsPattern(query);

        // Columns are lowercased and matched with LIKE using backslash as the escape character.
        var rules = await dbContext.MockRules
            .AsNoTracking()
            .Where(r => !r.IsDeleted && mockServerIds.Contains(r.MockServerId) &&
                (EF.Functions.Like(r.Name.ToLower(), pattern, "\\") ||
                 EF.Functions.Like(r.PathPattern.ToLower(), pattern, "\\") ||
                 (r.Description != null && EF.Functions.Like(r.Description.ToLower(), pattern, "\\"))))
            .OrderBy(r => r.Name)
            .Select(r => new
            {
                r.PublicId, r.MockServerId, r.Name, r.PathPattern, r.Description, r.Method
            })
            .Skip(skip)
            .Take(limit)
            .ToListAsync(ct);

        return rules
            .Select(r =>
            {
                // MockServerId values come from the lookup's own keys, so this lookup finds them;
                // a missing project entry throws KeyNotFoundException.
                var msInfo = mockServerLookup[r.MockServerId];
                var projectInfo = projectLookup[msInfo.ProjectId];
                return new SearchResultDto(
                    r.PublicId, projectInfo.TenantId,
                    "MockServer", r.Name, r.PathPattern, r.Description, r.Method.ToString(),
                    new SearchResultScopeDto(projectInfo.ProjectId, msInfo.PublicId));
            })
            .ToList();
    }

    /// <summary>
    /// Searches an organization's non-deleted docs by name and returns results without scope.
    /// </summary>
    private static async Task<List<SearchResultDto>> SearchOrganizationDocs(long orgId, string query,
        IdentityDbContext dbContext, int skip, int limit, CancellationToken ct)
    {
        var pattern = BuildContainsPattern(query);
        // Ordered by name, then by id, so Skip/Take pages are stable.
        var docs = await dbContext.OrganizationDocs
            .AsNoTracking()
            .Where(d => !d.IsDeleted && d.OrganizationId == orgId &&
                EF.Functions.Like(d.Name.ToLower(), pattern, "\\"))
            .OrderBy(d => d.Name)
            .ThenBy(d => d.PublicId)
            .Select(d => new
            {
                d.PublicId, d.Name, d.Slug, d.DocType, d.Version
            })
            .Skip(skip)
            .Take(limit)
            .ToListAsync(ct);

        // Tenant is the fixed marker "TenantScoped", scope is default, and the doc version is
        // passed through.
        return docs.Select(d => new SearchResultDto(
            d.PublicId, "TenantScoped",
            "Organizations", d.Name, d.Slug, null,
            d.DocType.ToString(), default, d.Version)).ToList();
    }
}
