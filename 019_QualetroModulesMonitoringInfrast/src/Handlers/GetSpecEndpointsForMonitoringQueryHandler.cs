/*
 * Finds a project and API spec within the caller's organization, picks the requested spec version
 * or else the latest published one, and returns that version's endpoints. Each endpoint is tagged
 * with the public ID of a non-deleted monitor, or null if none matches. Monitors reference
 * endpoint internal IDs, so the spec's endpoints from the version-less lookup are keyed by path
 * and lower-cased method, and monitors are matched by that key. A missing spec or requested
 * version throws NotFoundException, while no published version or no endpoints returns an empty
 * list.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Contracts;
using Qualetro.Modules.Monitoring.Application.Queries.GetSpecEndpointsForMonitoring;
using Qualetro.Modules.Monitoring.Contracts.Dtos;
using Qualetro.Modules.Monitoring.Domain.Entities;
using Qualetro.Modules.Monitoring.Infrastructure.Data;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Monitoring.Infrastructure.Handlers;

/// <summary>
/// Resolves spec (and optional version), loads endpoints from spec-and-versions, and enriches with monitor IDs from Monitoring module.
/// </summary>
public class GetSpecEndpointsForMonitoringQueryHandler
    : IQueryHandler<GetSpecEndpointsForMonitoringQuery, IReadOnlyList<SpecEndpointForMonitoringDto>>
{
    private readonly MonitoringDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;
    private readonly IApiDesignModule _apiDesignModule;

    public GetSpecEndpointsForMonitoringQueryHandler(
        MonitoringDbContext dbContext,
        ProjectsDbContext projectsDbContext,
        IApiDesignModule apiDesignModule)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
        _apiDesignModule = apiDesignModule;
    }

    public async Task<IReadOnlyList<SpecEndpointForMonitoringDto>> Handle(
        GetSpecEndpointsForMonitoringQuery request,
        CancellationToken cancellationToken)
    {
        var projectId = await _projectsDbContext.RequireProjectIdAsync(
            request.ProjectPublicId,
            request.OrganizationId,
            cancellationToken);

        var specId = await _apiDesignModule.GetSpecIdInProjectAsync(
            request.SpecPublicId,
            projectId,
            cancellationToken);

        // A null result means the spec public ID did not resolve within the already-resolved
        // project.
        if (specId == null)
            throw new NotFoundException("API specification not found.", "SPEC_NOT_FOUND");

        long versionId;
        if (request.SpecVersionPublicId.HasValue)
        {
            var resolved = await _apiDesignModule.GetSpecVersionIdInSpecAsync(
                request.SpecVersionPublicId.Value,
                specId.Value,
                cancellationToken);
            if (resolved == null)
                throw new NotFoundException("Spec version not found.", "SPEC_VERSION_NOT_FOUND");
            versionId = resolved.Value;
        }
        else
        {
            // When no version is requested, the latest published one is used; a spec with nothing
            // published returns an empty list rather than throwing.
            var latestInfo = await _apiDesignModule.GetLatestPublishedVersionsAsync([specId.Value], cancellationToken);
            var latest = latestInfo.GetValueOrDefault(specId.Value);
            if (latest == null)
                return [];
            versionId = latest.VersionId;
        }

        var endpoints = await _apiDesignModule.GetEndpointsForMonitoringAsync(
            specId.Value,
            versionId,
            cancellationToken);

        if (endpoints.Count == 0)
            return [];

        // The lookup without a version builds the ID-to-key map used to match monitors stored
        // against these internal IDs.
        var allEndpoints = await _apiDesignModule.GetEndpointsForMonitoringAsync(specId.Value, null, cancellationToken);
        // ToDictionary throws if this lookup returns the same Id twice.
        var idToKey = allEndpoints.ToDictionary(e => e.Id, e => (e.Path, e.Method.ToLowerInvariant()));
        var endpointInternalIds = allEndpoints.Select(e => e.Id).ToHashSet();

        // Only monitors tied to an endpoint and not soft-deleted are read; AsNoTracking suits this
        // read-only query.
        var monitorKeys = await _dbContext.Monitors
            .AsNoTracking()
            .Where(m => m.EndpointId != null && endpointInternalIds.Contains(m.EndpointId.Value) && !m.IsDeleted)
            .Select(m => new { m.EndpointId, m.PublicId })
            .ToListAsync(cancellationToken);

        // The idToKey indexer cannot miss, because the query kept only IDs from
        // endpointInternalIds. When several monitors share a key, for example two IDs that both
        // map to ("/orders", "get"), the first row returned wins.
        var monitorByKey = monitorKeys
            .GroupBy(m => idToKey[m.EndpointId!.Value])
            .ToDictionary(
                g => g.Key,
                g => g.First().PublicId);

        return endpoints
            .Select(ep =>
            {
                // Both sides lower-case the method, so "GET" and "get" match.
                var monitorId = monitorByKey.TryGetValue((ep.Path, ep.Method.ToLowerInvariant()), out var mp) ? (Guid?)mp : null;
                return new SpecEndpointForMonitoringDto(
                    ep.PublicId,
                    ep.Path,
                    ep.Method,
                    ep.OperationId,
                    ep.Summary,
                    ep.HasPathParameters,
                    ep.PathParameters,
                    ep.HasResponseSchema,
                    monitorId);
            })
            .ToList();
    }
}
