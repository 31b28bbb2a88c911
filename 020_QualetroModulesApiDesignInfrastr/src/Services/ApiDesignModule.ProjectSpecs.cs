using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Contracts;
using Qualetro.Modules.ApiDesign.Domain.Enums;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Services;

/// <summary>
/// Public contract implementation for ApiDesign module (IApiDesignModule)
/// </summary>
public partial class ApiDesignModule : IApiDesignModule, IApiDesignLookup, IApiDesignSpecMetadata, IApiDesignContracts, IApiDesignGovernance, IApiDesignAiContext, IApiDesignAuthoring
{
    public async Task<IReadOnlyList<Contracts.Dtos.ApiSpecSummaryDto>> GetProjectSpecsAsync(long projectId, CancellationToken cancellationToken = default)
    {
        // Soft-deleted specs and versions are excluded. The latest version is the published one
        // with the newest PublishedAt, and it comes back as the default value when none is
        // published.
        return await _dbContext.ApiSpecifications.AsNoTracking()
            .Where(s => s.ProjectId == projectId && !s.IsDeleted)
            .Select(s => new Contracts.Dtos.ApiSpecSummaryDto(
                s.Id,
                s.PublicId,
                s.Name,
                _dbContext.SpecVersions.Any(v => v.ApiSpecificationId == s.Id && v.Status == VersionStatus.Published && !v.IsDeleted),
                _dbContext.SpecVersions
                    .Where(v => v.ApiSpecificationId == s.Id && v.Status == VersionStatus.Published && !v.IsDeleted)
                    .OrderByDescending(v => v.PublishedAt)
                    .Select(v => v.VersionNumber)
                    .FirstOrDefault()))
            .ToListAsync(cancellationToken);
    }

    /// <summary>
    /// Reports only specs that have a non-deleted version which is both Published and targeted at
    /// Public; a spec whose only published versions have another target is left out. Ids with no
    /// matching version are simply absent, and duplicates in specIds do not matter.
    /// </summary>
    public async Task<IReadOnlySet<long>> GetPubliclyPublishedSpecIdsAsync(
        IReadOnlyCollection<long> specIds,
        CancellationToken cancellationToken = default)
    {
        // An empty input short-circuits without a database round trip and still yields an empty
        // set.
        if (specIds.Count == 0)
            return new HashSet<long>();

        var ids = await _dbContext.SpecVersions.AsNoTracking()
            .Where(v => specIds.Contains(v.ApiSpecificationId) &&
                        v.Status == VersionStatus.Published &&
                        v.PublishTarget == PublishTarget.Public &&
                        !v.IsDeleted)
            .Select(v => v.ApiSpecificationId)
            .Distinct()
            .ToListAsync(cancellationToken);

        return ids.ToHashSet();
    }
}
