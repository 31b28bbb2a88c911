using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Contracts;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.ApiDesign.Domain.Enums;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Services;

public partial class ApiDesignModule :
    IApiDesignModule,
    IApiDesignLookup,
    IApiDesignSpecMetadata,
    IApiDesignContracts,
    IApiDesignGovernance,
    IApiDesignAiContext,
    IApiDesignAuthoring
{
    /// <summary>
    /// Resolves the baseline for an endpoint by its specification's latest published, non-deleted
    /// version, not by the version the endpoint was read from.
    /// </summary>
    public async Task<LinkedEndpointBaselineDto> GetLatestPublishedContractForEndpointAsync(
        long linkedEndpointId,
        CancellationToken cancellationToken = default)
    {
        // Only the specification id, path and method are read, because the baseline is matched by
        // path and method rather than by endpoint id.
        var linked = await _dbContext.Endpoints
            .AsNoTracking()
            .Where(e => e.Id == linkedEndpointId)
            .Select(e => new { e.ApiSpecificationId, e.Path, e.Method })
            .FirstOrDefaultAsync(cancellationToken);

        // A missing endpoint is reported as having no baseline, with every other field left null
        // or at its default.
        if (linked is null)
            return new LinkedEndpointBaselineDto(false, null!, null, true, false, null);

        // The latest published version: stacked versions (v1, v2, v3) resolve to v3.
        var latestPublishedVersion = await _dbContext.SpecVersions
            .AsNoTracking()
            .Where(v => v.ApiSpecificationId == linked.ApiSpecificationId
                        && v.Status == VersionStatus.Published
                        && !v.IsDeleted)
            .OrderByDescending(v => v.PublishedAt)
            .Select(v => new { v.Id, v.VersionNumber, v.PublishedAt })
            .FirstOrDefaultAsync(cancellationToken);

        // A specification with no published, non-deleted version gets the same no-baseline
        // result as a missing endpoint.
        if (latestPublishedVersion is null)
            return new LinkedEndpointBaselineDto(false, null!, null, true, false, null);

        // A published version is frozen, and this baseline does not come from an environment pin.
        var baseline = await BuildBaselineAsync(
            linked.ApiSpecificationId, linked.Path, linked.Method,
            latestPublishedVersion.Id, latestPublishedVersion.VersionNumber,
            isFrozen: true, fromEnvironmentPin: false,
            latestPublishedVersion.PublishedAt, cancellationToken);

        return baseline!;
    }

}
