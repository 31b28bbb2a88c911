/*
 * Counts style-guide violations across an organization's API specifications and splits them into
 * five categories with percentages. The organization's non-deleted projects come from the projects
 * context, and their non-deleted specifications come from the API design context. For each
 * specification, only the newest governance snapshot that has details is used. Each snapshot's
 * JSON details are parsed, and every violation path is mapped to a category by
 * CategorizeViolation. The handler returns the total and the non-empty categories, sorted by
 * count.
 */
using System.Text.Json;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Application.Queries.GetBreakingChangesByCategory;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class GetBreakingChangesByCategoryQueryHandler : IQueryHandler<GetBreakingChangesByCategoryQuery, BreakingChangeByCategoryDto>
{
    private readonly ApiDesignDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;

    public GetBreakingChangesByCategoryQueryHandler(ApiDesignDbContext dbContext, ProjectsDbContext projectsDbContext)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
    }

    public async Task<BreakingChangeByCategoryDto> Handle(
        GetBreakingChangesByCategoryQuery request, CancellationToken cancellationToken)
    {
        // Projects and specifications live in separate contexts, so the IDs are loaded into memory
        // and then used as Contains lists in the next query.
        var projectIds = await _projectsDbContext.Projects
            .AsNoTracking()
            .Where(p => p.OrganizationId == request.OrganizationId && !p.IsDeleted)
            .Select(p => p.Id)
            .ToListAsync(cancellationToken);

        // With no projects, or with no specifications below, the handler returns a zero total and
        // an empty breakdown.
        if (projectIds.Count == 0)
        {
            return new BreakingChangeByCategoryDto(0, Array.Empty<CategoryBreakdown>());
        }

        var specIds = await _dbContext.ApiSpecifications
            .AsNoTracking()
            .Where(s => projectIds.Contains(s.ProjectId) && !s.IsDeleted)
            .Select(s => s.Id)
            .ToListAsync(cancellationToken);

        if (specIds.Count == 0)
        {
            return new BreakingChangeByCategoryDto(0, Array.Empty<CategoryBreakdown>());
        }

        // Get latest snapshots that have detailed styleGuide violation data
        var snapshots = await _dbContext.GovernanceSnapshots
            .AsNoTracking()
            .Where(s => specIds.Contains(s.ApiSpecificationId) && s.Details != null)
            .GroupBy(s => s.ApiSpecificationId)
            .Select(g => g.OrderByDescending(s => s.CalculatedAt).First())
            .ToListAsync(cancellationToken);

        // The dictionary is seeded with exactly the five keys that CategorizeViolation can return,
        // so the ContainsKey check below always passes.
        var categoryCounts = new Dictionary<string, int>
        {
            ["endpoint"] = 0,
            ["parameter"] = 0,
            ["schema"] = 0,
            ["response"] = 0,
            ["metadata"] = 0
        };

        foreach (var snapshot in snapshots)
        {
            // The query filters out only null details, so empty or whitespace details are skipped
            // here.
            if (string.IsNullOrWhiteSpace(snapshot.Details)) continue;
            // An exception here skips the rest of that snapshot, but counts it already added stay.
            // This happens on invalid JSON, on a non-array violations value, or on a non-string
            // path.
            try
            {
                using var doc = JsonDocument.Parse(snapshot.Details);
                if (doc.RootElement.TryGetProperty("styleGuide", out var sg) &&
                    sg.TryGetProperty("violations", out var violations))
                {
                    foreach (var v in violations.EnumerateArray())
                    {
                        // A violation with no path, or with a null path, becomes an empty string
                        // and is counted as metadata.
                        var path = v.TryGetProperty("path", out var pathEl) ? pathEl.GetString() ?? "" : "";
                        var category = CategorizeViolation(path);
                        if (categoryCounts.ContainsKey(category))
                            categoryCounts[category]++;
                    }
                }
            }
            catch
            {
                // Skip malformed details
            }
        }

        var total = categoryCounts.Values.Sum();

        // For example, endpoint 3 and schema 1 give a total of 4, so endpoint gets 75 and schema
        // gets 25. Rounding can make the sum miss 100: three categories of 1 each give 33, 33 and
        // 33.
        var breakdowns = categoryCounts
            .Where(kv => kv.Value > 0)
            .OrderByDescending(kv => kv.Value)
            .Select(kv => new CategoryBreakdown(
                kv.Key,
                kv.Value,
                total > 0 ? (int)Math.Round((double)kv.Value / total * 100) : 0))
            .ToList();

        return new BreakingChangeByCategoryDto(total, breakdowns);
    }

    /// <summary>
    /// The first match wins, so the order of the checks matters. "responses.200.schema" is counted
    /// as response, and "paths./users.parameters" as parameter.
    /// </summary>
    private static string CategorizeViolation(string path)
    {
        if (string.IsNullOrEmpty(path)) return "metadata";

        if (path.Contains("parameter", StringComparison.OrdinalIgnoreCase)) return "parameter";
        if (path.Contains("response", StringComparison.OrdinalIgnoreCase)) return "response";
        if (path.Contains("schema", StringComparison.OrdinalIgnoreCase)) return "schema";
        if (path.Contains("endpoint", StringComparison.OrdinalIgnoreCase) ||
            path.Contains("path", StringComparison.OrdinalIgnoreCase)) return "endpoint";

        return "metadata";
    }
}
