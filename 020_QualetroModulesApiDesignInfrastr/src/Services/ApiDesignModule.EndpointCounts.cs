/*
 * Answers read-only endpoint questions for other modules: endpoint counts per project and per
 * specification, the display order of a version's endpoints, and the mapping from a public
 * endpoint id to its internal id within a project. Each method runs one no-tracking query through
 * _dbContext and shapes the rows in memory. Soft-deleted endpoints are excluded everywhere.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Contracts;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Shared;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Services;

/// <summary>
/// Module-wide operations exposed to other modules without coupling to ApiDesign internals.
/// </summary>
public partial class ApiDesignModule : IApiDesignModule, IApiDesignLookup, IApiDesignSpecMetadata, IApiDesignContracts,
    IApiDesignGovernance, IApiDesignAiContext, IApiDesignAuthoring
{
    /// <summary>Counts non-deleted endpoints of non-deleted specifications, grouped by project id.</summary>
    public async Task<IReadOnlyDictionary<long, int>> GetEndpointCountsByProjectAsync(
        IEnumerable<long> projectIds,
        CancellationToken cancellationToken = default)
    {
        // Duplicates are removed before the IN list is built, and an empty input returns an empty
        // dictionary without touching the database.
        var idList = projectIds.Distinct().ToList();
        if (idList.Count == 0)
            return new Dictionary<long, int>();

        // Endpoints are joined to their specification so that both deleted flags and the project
        // id can be filtered in one grouped query.
        var rows = await _dbContext.Endpoints.AsNoTracking()
            .Join(
                _dbContext.ApiSpecifications.AsNoTracking(),
                ep => ep.ApiSpecificationId,
                spec => spec.Id,
                (ep, spec) => new { ep, spec })
            .Where(x => !x.ep.IsDeleted && !x.spec.IsDeleted && idList.Contains(x.spec.ProjectId))
            .GroupBy(x => x.spec.ProjectId)
            .Select(g => new { ProjectId = g.Key, Count = g.Count() })
            .ToListAsync(cancellationToken);

        // A project with no matching endpoints forms no group and so gets no key: for input [7, 7,
        // 9] where only project 7 has endpoints, the result is {7: n}, not {9: 0}.
        return rows.ToDictionary(r => r.ProjectId, r => r.Count);
    }

    /// <summary>Counts non-deleted endpoints per specification id (single grouped query).</summary>
    public async Task<IReadOnlyDictionary<long, int>> GetEndpointCountsBySpecIdsAsync(
        IEnumerable<long> specIds,
        CancellationToken cancellationToken = default)
    {
        var idList = specIds.Distinct().ToList();
        if (idList.Count == 0)
            return new Dictionary<long, int>();

        // Grouping on ApiSpecificationId needs no join, and a missing key again means zero
        // endpoints.
        var rows = await _dbContext.Endpoints.AsNoTracking()
            .Where(e => idList.Contains(e.ApiSpecificationId) && !e.IsDeleted)
            .GroupBy(e => e.ApiSpecificationId)
            .Select(g => new { SpecId = g.Key, Count = g.Count() })
            .ToListAsync(cancellationToken);

        return rows.ToDictionary(r => r.SpecId, r => r.Count);
    }

    public async Task<IReadOnlyList<Contracts.Dtos.EndpointOrderDto>> GetEndpointDisplayOrderAsync(
        long specVersionId,
        CancellationToken cancellationToken = default)
    {
        // Endpoints that share a SortOrder fall back to Path, then Method.
        var ordered = await _dbContext.Endpoints.AsNoTracking()
            .Where(e => e.SpecVersionId == specVersionId && !e.IsDeleted)
            .OrderBy(e => e.SortOrder)
            .ThenBy(e => e.Path)
            .ThenBy(e => e.Method)
            .Select(e => new { e.Method, e.Path })
            .ToListAsync(cancellationToken);

        // Method is turned into upper-case text in memory, after the query has run, rather than in
        // SQL.
        return ordered
            .Select(e => new Contracts.Dtos.EndpointOrderDto(e.Method.ToString().ToUpperInvariant(), e.Path))
            .ToList();
    }

    public async Task<long?> ResolveApiEndpointIdAsync(
        Guid endpointPublicId,
        long projectId,
        CancellationToken cancellationToken = default)
    {
        // The correlated Any subquery keeps only endpoints whose specification belongs to
        // projectId, so a public id from another project resolves to null.
        var row = await _dbContext.Endpoints.AsNoTracking()
            .Where(e => e.PublicId == endpointPublicId
                && _dbContext.ApiSpecifications.Any(s => s.Id == e.ApiSpecificationId && s.ProjectId == projectId)
                && !e.IsDeleted)
            .Select(e => new { e.Id })
            .FirstOrDefaultAsync(cancellationToken);
        return row?.Id;
    }
}
