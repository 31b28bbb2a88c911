/*
 * Finds which project owns an endpoint, and which contract version an endpoint is checked against
 * in an environment. The pinned lookup reads the endpoint's specification, path and method, then
 * finds that environment's pin for the specification joined to its version, and passes both to
 * BuildBaselineAsync. With no environment, or no usable pin, it falls back to
 * GetLatestPublishedContractForEndpointAsync.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Contracts;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.ApiDesign.Domain.Enums;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Services;

public partial class ApiDesignModule : IApiDesignModule, IApiDesignLookup, IApiDesignSpecMetadata, IApiDesignContracts, IApiDesignGovernance, IApiDesignAiContext, IApiDesignAuthoring
{
    public async Task<long?> GetEndpointProjectIdAsync(long endpointId, long organizationId, CancellationToken cancellationToken)
    {
        // The join lets the organization and soft-delete filters apply to both endpoint and
        // specification, so a deleted or foreign row on either side yields no match.
        return await _dbContext.Endpoints
            .AsNoTracking()
            .Join(
                _dbContext.ApiSpecifications.AsNoTracking(),
                e => e.ApiSpecificationId,
                s => s.Id,
                (e, s) => new { e, s })
            .Where(x =>
                x.e.Id == endpointId &&
                x.e.OrganizationId == organizationId &&
                !x.e.IsDeleted &&
                x.s.OrganizationId == organizationId &&
                !x.s.IsDeleted)
            .Select(x => x.s.ProjectId)
            .FirstOrDefaultAsync(cancellationToken);
    }

    public async Task<LinkedEndpointBaselineDto> GetPinnedContractForEndpointAsync(
        long linkedEndpointId,
        long? environmentId,
        CancellationToken cancellationToken)
    {
        if (!environmentId.HasValue)
        {
            return await GetLatestPublishedContractForEndpointAsync(linkedEndpointId, cancellationToken);
        }

        var linked = await _dbContext.Endpoints
            .AsNoTracking()
            .Where(e => e.Id == linkedEndpointId)
            .Select(e => new
            {
                e.ApiSpecificationId,
                e.Path,
                e.Method
            })
            .FirstOrDefaultAsync(cancellationToken);

        if (linked is null)
        {
            // A missing endpoint gets a fixed baseline at once rather than the latest-published
            // fallback.
            return new LinkedEndpointBaselineDto(false, null, null, true, false, null);
        }

        var pin = await _dbContext.EnvironmentSpecPins
            .AsNoTracking()
            .Where(p => p.EnvironmentId == environmentId.Value && p.ApiSpecificationId == linked.ApiSpecificationId)
            .Join(
                _dbContext.SpecVersions.AsNoTracking(),
                p => p.SpecVersionId,
                v => v.Id,
                (p, v) => new
                {
                    v.Id,
                    v.VersionNumber,
                    v.Status,
                    v.PublishedAt,
                    v.ModifiedAt,
                    v.CreatedAt,
                    v.IsDeleted
                })
            .FirstOrDefaultAsync(cancellationToken);

        // A pin that points at a soft-deleted version is treated the same as having no pin.
        if (pin is null || pin.IsDeleted)
        {
            return await GetLatestPublishedContractForEndpointAsync(linkedEndpointId, cancellationToken);
        }

        // Published and deprecated versions no longer change, so their publish time is their last
        // change. A draft created Monday and edited Tuesday reports Tuesday, or Monday if never
        // edited.
        var isImmutable = pin.Status is VersionStatus.Published or VersionStatus.Deprecated;
        var lastChangedAtUtc = isImmutable
            ? pin.PublishedAt
            : (pin.ModifiedAt ?? pin.CreatedAt);

        return await BuildBaselineAsync(
            linked.ApiSpecificationId,
            linked.Path,
            linked.Method,
            pin.Id,
            pin.VersionNumber,
            isImmutable,
            true,
            lastChangedAtUtc,
            cancellationToken);
    }
}
