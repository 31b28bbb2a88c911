/*
 * Runs two organization-scoped text searches, one over projects and one over published docs. Each
 * builds a contains pattern from the query and matches it with SQL LIKE against lowercased
 * columns, using backslash as the escape character. Deleted rows are excluded, and each search
 * pages with the caller's skip and limit after a fixed ordering. Project rows become result DTOs
 * inside the query itself, while doc rows are first loaded and then mapped in memory.
 */
namespace Qualetro.Modules.Dashboard.Infrastructure.Handlers;

using Application.Queries.GlobalSearch;
using Contracts.Dtos;
using Identity.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using Projects.Infrastructure.Data;
using Shared.CQRS;

public partial class GlobalSearchQueryHandler : IQueryHandler<GlobalSearchQuery, SearchResultsDto>
{
    /// <summary>
    /// Matches on name, slug or description, with a null description simply failing that branch.
    /// Results are ordered by name so that skip and limit give stable pages.
    /// </summary>
    private static async Task<List<SearchResultDto>> SearchProjectsAsync(
        long orgId, string query, ProjectsDbContext dbContext, int skip, int limit, CancellationToken ct)
    {
        var pattern = BuildContainsPattern(query);

        // DetermineMatchedField sits in the final Select, so EF Core evaluates it on the client
        // for each returned row rather than in SQL.
        return await dbContext.Projects
            .AsNoTracking()
            .Where(p => p.OrganizationId == orgId
                && !p.IsDeleted
                && (EF.Functions.Like(p.Name.ToLower(), pattern!, "\\")
                    || EF.Functions.Like(p.Slug.ToLower(), pattern!, "\\")
                    || (p.Description != null && EF.Functions.Like(p.Description.ToLower(), pattern!, "\\"))))
            .OrderBy(p => p.Name)
            .Skip(skip)
            .Take(limit)
            .Select(p => new SearchResultDto(
                p.PublicId,
                SearchEntityType.Project,
                p.Name,
                p.Slug,
                p.Description,
                DetermineMatchedField(p.Name, p.Slug, p.Description, query),
                ProjectId: null, ProjectName: null,
                CollectionId: null, CollectionName: null,
                MethodTags: null))
            .ToListAsync(ct);
    }

    private static async Task<List<SearchResultDto>> SearchDocsAsync(
        long orgId, string query, IdentityDbContext dbContext, int skip, int limit, CancellationToken ct)
    {
        var pattern = BuildContainsPattern(query);

        // Only published docs whose Visibility has the numeric value 1 qualify, ordered by Order.
        // Content is loaded so the snippet can be cut after the query.
        var docs = await dbContext.OrganizationDocs
            .AsNoTracking()
            .Where(d => d.OrganizationId == orgId
                && !d.IsDeleted
                && d.IsPublished
                && (int)d.Visibility == 1
                && (EF.Functions.Like(d.Title.ToLower(), pattern!, "\\")
                    || EF.Functions.Like(d.Slug.ToLower(), pattern!, "\\")
                    || EF.Functions.Like(d.Content.ToLower(), pattern!, "\\")))
            .OrderBy(d => d.Order)
            .Skip(skip)
            .Take(limit)
            .Select(d => new
            {
                d.PublicId,
                d.Title,
                d.Slug,
                d.Type,
                d.Content
            })
            .ToListAsync(ct);

        // ExtractSnippet runs here in memory on the already-paged rows, so the database never has
        // to translate it.
        return docs.Select(d => new SearchResultDto(
            d.PublicId,
            SearchEntityType.Doc,
            d.Title,
            d.Slug,
            null,
            ExtractSnippet(d.Content),
            ProjectId: null, ProjectName: null,
            CollectionId: null, CollectionName: null,
            MethodTags: null)).ToList();
    }
}
