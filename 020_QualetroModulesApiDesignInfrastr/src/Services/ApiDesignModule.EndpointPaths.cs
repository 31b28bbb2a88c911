/*
 * Reads endpoint data without change tracking: one query lists a project's endpoints with their
 * specification's base path joined on, the other maps internal endpoint ids to public ids.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Contracts;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Services;

public partial class ApiDesignModule : IApiDesignModule
{
    public async Task<IReadOnlyList<EndpointPathDto>> GetEndpointPathsForProjectAsync(
        long projectId, CancellationToken cancellationToken = default)
    {
        // Rows are dropped when either the endpoint or its specification is flagged deleted.
        var rows = await _dbContext.Endpoints.AsNoTracking()
            .Join(_dbContext.ApiSpecifications.AsNoTracking(),
                  ep => ep.ApiSpecificationId,
                  spec => spec.Id,
                  (ep, spec) => new { ep, spec })
            .Where(x => !x.ep.IsDeleted && !x.spec.IsDeleted && x.spec.ProjectId == projectId)
            .Select(x => new { x.ep.Id, x.ep.Method, x.ep.Path, x.spec.BasePath })
            .ToListAsync(cancellationToken);

        // This runs in memory after the query, so CombineBasePath needs no database translation;
        // an enum member named Get becomes "get".
        return rows
            .Select(r => new EndpointPathDto(r.Id, r.Method.ToString().ToLowerInvariant(), CombineBasePath(r.BasePath, r.Path)))
            .ToList();
    }

    public async Task<IReadOnlyDictionary<long, Guid>> ResolveEndpointIdsToPublicIdsAsync(
        IReadOnlyCollection<long> endpointIds, CancellationToken cancellationToken = default)
    {
        // Empty input returns without a database round trip.
        if (endpointIds.Count == 0)
            return new Dictionary<long, Guid>();

        var rows = await _dbContext.Endpoints.AsNoTracking()
            .Where(e => endpointIds.Contains(e.Id))
            .Select(e => new { e.Id, e.PublicId })
            .ToListAsync(cancellationToken);

        // Ids with no matching endpoint are simply absent from the result.
        return rows.ToDictionary(r => r.Id, r => r.PublicId);
    }
}
