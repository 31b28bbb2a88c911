using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Contracts;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Domain.Enums;
using Qualetro.Modules.Billing.Contracts;
using Qualetro.Shared.Abstractions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Qualetro.Shared.Extensions;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Services;

/// <summary>
/// Implementation of <see cref="IApiDesignModule"/> backed by the
/// <see cref="ApiDesignDbContext"/>.
/// </summary>
public partial class ApiDesignModule : IApiDesignModule, IApiDesignLookup, IApiDesignSpecMetadata, IApiDesignContracts, IApiDesignGovernance, IApiDesignAiContext, IApiDesignAuthoring
{
    /// <summary>
    /// Returns the internal specification id, or null when nothing matches. A null result does not tell
    /// callers whether the endpoint is missing or belongs to another project.
    /// </summary>
    public async Task<long?> ResolveApiSpecificationIdAsync(Guid endpointPublicId, long projectId, CancellationToken cancellationToken = default)
    {
        // Endpoint → Spec → Project, joined in a single round-trip. Returns
        // null if the endpoint has been deleted, the spec was soft-deleted,
        // or the project_id mismatches.
        return await _dbContext.Endpoints
            .AsNoTracking()
            .Join(_dbContext.ApiSpecifications.AsNoTracking(),
                e => e.ApiSpecificationId,
                s => s.Id,
                (e, s) => new { e, s })
            .Where(x => x.e.PublicId == endpointPublicId
                     && !x.e.IsDeleted
                     && x.s.ProjectId == projectId
                     && !x.s.IsDeleted)
            .Select(x => (long?)x.s.Id)
            .FirstOrDefaultAsync(cancellationToken);
    }

    /// <summary>
    /// Maps endpoint public ids to internal ids without checking project ownership. Unknown ids are
    /// left out of the result, and a repeated input id yields a single entry.
    /// </summary>
    public async Task<IReadOnlyDictionary<Guid, long>> ResolveEndpointIdsAsync(IReadOnlyCollection<Guid> endpointPublicIds, CancellationToken cancellationToken = default)
    {
        // An empty input skips the query and returns an empty map.
        if (endpointPublicIds.Count == 0)
            return new Dictionary<Guid, long>();

        // Single round-trip, no project filter.
        return (await _dbContext.Endpoints
            .AsNoTracking()
            .Where(e => endpointPublicIds.Contains(e.PublicId))
            .Select(e => new { e.PublicId, e.Id })
            .ToListAsync(cancellationToken))
        .ToDictionary(r => r.PublicId, r => r.Id);
    }

    /// <summary>
    /// Lists the internal ids of the live endpoints of a live specification. An unknown or
    /// soft-deleted spec gives an empty list rather than null.
    /// </summary>
    public async Task<IReadOnlyList<long>> ResolveSpecEndpointIdsAsync(Guid specPublicId, CancellationToken cancellationToken = default)
    {
        // Only the spec's Id is projected, so the entity is never materialised.
        var spec = await _dbContext.ApiSpecifications
            .AsNoTracking()
            .Where(s => s.PublicId == specPublicId && !s.IsDeleted)
            .Select(s => new { s.Id })
            .FirstOrDefaultAsync(cancellationToken);
        // Return early so that no endpoint query is sent for a spec that is missing or deleted.
        if (spec is null)
            return Array.Empty<long>();

        // This is a second round-trip, keyed on the spec's internal id. Endpoints come back in
        // whatever order the database returns them.
        var ids = await _dbContext.Endpoints
            .AsNoTracking()
            .Where(e => e.ApiSpecificationId == spec.Id && !e.IsDeleted)
            .Select(e => e.Id)
            .ToListAsync(cancellationToken);
        return ids;
    }

    /// <summary>
    /// Maps only the requested endpoints whose spec belongs to projectId and is not soft-deleted.
    /// Ids that fail this check are simply missing from the result, so callers find rejected ids by
    /// looking them up rather than by an exception.
    /// </summary>
    public async Task<IReadOnlyDictionary<Guid, long>> ResolveEndpointPublicIdsAsync(
        IReadOnlyCollection<Guid> endpointPublicIds,
        long projectId,
        CancellationToken cancellationToken = default)
    {
        // An empty input returns at once, with no database query.
        if (endpointPublicIds.Count == 0) return new Dictionary<Guid, long>();

        // Only endpoints that belong to non-deleted specs owned by the
        // caller's project are mapped.
        return (await _dbContext.Endpoints
            .AsNoTracking()
            .Where(e => endpointPublicIds.Contains(e.PublicId))
            .Join(
                _dbContext.ApiSpecifications.AsNoTracking().Where(s => s.ProjectId == projectId && !s.IsDeleted),
                e => e.ApiSpecificationId,
                s => s.Id,
                (e, _) => new { e.PublicId, e.Id })
            .ToListAsync(cancellationToken))
            .ToDictionary(r => r.PublicId, r => r.Id);
    }
}
