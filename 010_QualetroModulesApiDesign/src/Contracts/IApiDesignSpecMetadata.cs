/*
 * Spec-level metadata queries: published and docs snapshots, basic spec info, spec-to-project
 * mappings, base paths, endpoint display order, project spec summaries, version rows and active
 * deprecations. Lookups by one id return a single DTO or a nullable string, while batch methods
 * take id collections and return dictionaries with long keys. Most methods take internal long ids;
 * two accept a spec's public Guid instead.
 */
namespace Qualetro.Modules.ApiDesign.Contracts;

using Qualetro.Modules.ApiDesign.Contracts.Dtos;

public interface IApiDesignSpecMetadata
{
    /// <summary>
    /// Docs and published snapshots share PublishedSpecSnapshotDto and both take only a spec id.
    /// </summary>
    Task<PublishedSpecSnapshotDto> GetDocsSpecSnapshotAsync(
        long specId,
        CancellationToken cancellationToken = default);

    Task<PublishedSpecSnapshotDto> GetPublishedSpecSnapshotAsync(
        long specId,
        CancellationToken cancellationToken = default);

    Task<SpecBasicInfoDto> GetSpecByPublicIdAsync(
        Guid specPublicId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Adds an organization id to the Guid lookup that GetSpecByPublicIdAsync performs alone.
    /// </summary>
    Task<SpecBasicInfoDto> GetSpecInOrgAsync(
        Guid specPublicId,
        long organizationId,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyDictionary<long, EndpointSpecInfoDto>> GetSpecInfoByEndpointIdsAsync(
        IReadOnlyCollection<long> endpointIds,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Keyed by long for one whole organization, rather than by a caller-supplied id list.
    /// </summary>
    Task<IReadOnlyDictionary<long, SpecProjectMappingDto>> GetSpecProjectMappingAsync(
        long organizationId,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyDictionary<long, SpecBasicInfoDto>> GetSpecInfoByIdsAsync(
        IReadOnlyCollection<long> specIds,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<SpecBasePathDto>> GetSpecsWithBasePathAsync(
        long organizationId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Works on one spec version, not a spec, and returns a list of EndpointOrderDto.
    /// </summary>
    Task<IReadOnlyList<EndpointOrderDto>> GetEndpointDisplayOrderAsync(
        long specVersionId,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<ApiSpecSummaryDto>> GetProjectSpecsAsync(
        long projectId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Batch resolve of the latest Published SpecVersion per spec.
    /// </summary>
    Task<IReadOnlyDictionary<long, LatestPublishedVersionInfo>> GetLatestPublishedVersionsAsync(
        IReadOnlyCollection<long> specIds,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Batch resolve of SpecVersion rows by primary key.
    /// </summary>
    Task<IReadOnlyDictionary<long, SpecVersionDto>> GetSpecVersionsByIdsAsync(
        IReadOnlyCollection<long> specVersionIds,
        CancellationToken cancellationToken = default);
    /// <summary>
    /// Resolves the configured base path (e.g. "/api/v1") for the given spec.
    /// </summary>
    Task<string?> GetSpecBasePathAsync(
        long specId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Endpoint-based counterpart of GetSpecBasePathAsync; both return a nullable string.
    /// </summary>
    Task<string?> GetSpecBasePathByEndpointIdAsync(
        long endpointId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// specVersionId is optional and defaults to null.
    /// </summary>
    Task<IReadOnlyList<SpecDeprecationInfoDto>> GetActiveDeprecationsForSpecAsync(
        long specId,
        long? specVersionId = null,
        CancellationToken cancellationToken = default);
}
