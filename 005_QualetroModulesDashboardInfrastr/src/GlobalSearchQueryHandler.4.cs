/*
 * Searches API specifications and their endpoint tags for a text query and turns each match into a
 * SearchResultDto labelled "endpoint" or "tag". Both helpers match with LIKE on lowercased
 * columns, using the pattern from BuildContainsPattern with backslash as the escape character.
 * They skip soft-deleted rows, order and page with skip and limit in the database, and then map
 * the selected columns in memory. Project details come from projectLookup, while tags reach their
 * project through specLookup.
 */
using System.Linq.Expressions;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Dashboard.Application.Queries.GlobalSearch;
using Qualetro.Modules.Dashboard.Contracts.Dtos;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Dashboard.Infrastructure.Handlers;

public partial class GlobalSearchQueryHandler : IQueryHandler<GlobalSearchQuery, SearchResultsDto>
{
    private static async Task<List<SearchResultDto>> SearchEndpointsAsync(
        List<long> projectIds,
        Dictionary<long, (Guid PublicId, string Name)> projectLookup,
        string query,
        ApiDesignDbContext dbContext,
        int skip,
        int limit,
        CancellationToken ct)
    {
        var pattern = BuildContainsPattern(query);
        // A row matches if its name, version or non-null description fits the pattern, and
        // ordering by name gives Skip/Take a defined sequence.
        var endpoints = await dbContext.ApiSpecifications
            .AsNoTracking()
            .Where(s => projectIds.Contains(s.ProjectId) && !s.IsDeleted &&
                       (EF.Functions.Like(s.Name.ToLower(), pattern, "\\") ||
                        EF.Functions.Like(s.Version.ToLower(), pattern, "\\") ||
                        (s.Description != null && EF.Functions.Like(s.Description.ToLower(), pattern, "\\"))))
            .OrderBy(s => s.Name)
            .Skip(skip)
            .Take(limit)
            .Select(s => new { s.PublicId, s.ProjectId, s.Name, s.Version, s.Description })
            .ToListAsync(ct);

        // Indexing projectLookup throws if a matched ProjectId is absent, so it must hold every id
        // in projectIds. A spec named Billing at version 2.0 is shown as "Billing (2.0)".
        return endpoints.Select(s => new SearchResultDto
        {
            Type = "endpoint",
            PublicId = s.PublicId,
            ProjectPublicId = projectLookup[s.ProjectId].PublicId,
            ProjectName = projectLookup[s.ProjectId].Name,
            Name = $"{s.Name} ({s.Version})",
            Description = s.Description
        })
        .ToList();
    }

    private static async Task<List<SearchResultDto>> SearchTagsAsync(
        Dictionary<long, SpecInfo> specLookup,
        Dictionary<long, (Guid PublicId, string Name)> projectLookup,
        string query,
        ApiDesignDbContext dbContext,
        int skip,
        int limit,
        CancellationToken ct)
    {
        var specIds = specLookup.Keys.ToList();
        // With no specifications no tag can match, so the query is not sent.
        if (specIds.Count == 0)
            return [];

        var pattern = BuildContainsPattern(query);
        // Tags are paged by their Order value, not by name.
        var tags = await dbContext.EndpointTags
            .AsNoTracking()
            .Where(t => specIds.Contains(t.ApiSpecificationId) && !t.IsDeleted &&
                       (EF.Functions.Like(t.Name.ToLower(), pattern, "\\") ||
                        (t.Description != null && EF.Functions.Like(t.Description.ToLower(), pattern, "\\"))))
            .OrderBy(t => t.Order)
            .Skip(skip)
            .Take(limit)
            .Select(t => new { t.PublicId, t.ApiSpecificationId, t.Name, t.Description })
            .ToListAsync(ct);

        return tags.Select(t =>
        {
            // Tags were filtered to specLookup's keys, so this lookup succeeds and the spec
            // supplies both the project id and SpecName.
            var spec = specLookup[t.ApiSpecificationId];
            return new SearchResultDto
            {
                Type = "tag",
                PublicId = t.PublicId,
                ProjectPublicId = projectLookup[spec.ProjectId].PublicId,
                ProjectName = projectLookup[spec.ProjectId].Name,
                Name = t.Name,
                Description = t.Description,
                SpecName = spec.Name
            };
        })
        .ToList();
    }
}
