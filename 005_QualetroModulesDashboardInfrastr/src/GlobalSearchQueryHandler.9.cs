/*
 * Searches test suites in the given projects whose name, description or tags match the query,
 * returning one page of matches as search result DTOs.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Dashboard.Application.Queries.GlobalSearch;
using Qualetro.Modules.Dashboard.Contracts.Dtos;
using Qualetro.Modules.Testing.Domain.Entities;
using Qualetro.Modules.Testing.Infrastructure.Data;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Dashboard.Infrastructure.Handlers;

public partial class GlobalSearchQueryHandler : IQueryHandler<GlobalSearchQuery, SearchResultsDto>
{
    private static async Task<List<SearchResultDto>> SearchTestSuitesAsync(
        List<long> projectIds, Dictionary<long, (Guid, string)> projectLookup, string query,
        TestingDbContext dbContext, int skip, int limit, CancellationToken ct)
    {
        var pattern = BuildContainsPattern(query);

        // Soft-deleted suites are skipped, each column is lowercased before matching, and the
        // third Like argument makes backslash the escape character.
        var items = await dbContext.TestSuites
            .AsNoTracking()
            .Where(ts => projectIds.Contains(ts.ProjectId) && !ts.IsDeleted && (
                EF.Functions.Like(ts.Name.ToLower(), pattern, "\\") ||
                (ts.Description != null && EF.Functions.Like(ts.Description.ToLower(), pattern, "\\")) ||
                (ts.Tags != null && EF.Functions.Like(ts.Tags.ToLower(), pattern, "\\"))))
            .OrderBy(ts => ts.Name)
            .Skip(skip)
            .Take(limit)
            .Select(ts => new { ts.PublicId, ts.ProjectId, ts.Name, ts.Description, ts.Tags })
            .ToListAsync(ct);

        // A missing description falls back to the subtitle "Test Suite".
        return items.Select(item => new SearchResultDto
        {
            PublicId = item.PublicId.ToString(),
            EntityType = "TestSuite",
            Title = item.Name,
            Subtitle = item.Description ?? "Test Suite",
            Url = "/admin/testing/test-suites",
            Type = "testsuites"
        }).ToList();
    }
}
