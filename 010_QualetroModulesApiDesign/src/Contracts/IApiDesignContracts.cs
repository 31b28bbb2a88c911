/*
 * Asynchronous queries over endpoint contracts, response projections, monitoring info, endpoint
 * paths and schema snapshots. Endpoints, specs, versions and projects are addressed by internal
 * long ids, while schema snapshots can also be found by public Guid. Single-item methods return
 * one DTO, and batch methods take a collection of endpoint ids and return a dictionary with long
 * keys.
 */
namespace Qualetro.Modules.ApiDesign.Contracts;

using Qualetro.Modules.ApiDesign.Contracts.Dtos;

public interface IApiDesignContracts
{
    Task<EndpointContractDto> GetEndpointContractAsync(
        long endpointId,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyDictionary<long, EndpointBasicInfoDto>> GetEndpointBasicInfoByIdsAsync(
        IReadOnlyCollection<long> endpointIds,
        CancellationToken cancellationToken = default);

    Task<EndpointRequestContractDto> GetEndpointRequestContractAsync(
        long endpointId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// specVersionId defaults to null; GetEndpointContractForVersionAsync instead requires a
    /// version id and covers a single endpoint.
    /// </summary>
    Task<IReadOnlyList<EndpointContractDto>> GetEndpointsBySpecAsync(
        long specId,
        long? specVersionId = null,
        CancellationToken cancellationToken = default);

    Task<EndpointContractDto> GetEndpointContractForVersionAsync(
        long endpointId,
        long specVersionId,
        CancellationToken cancellationToken = default);

    Task<LinkedEndpointBaselineDto> GetLatestPublishedContractForEndpointAsync(
        long linkedEndpointId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// environmentId is nullable but has no default value, so every caller must pass it, even as
    /// null.
    /// </summary>
    Task<LinkedEndpointBaselineDto> GetPinnedContractForEndpointAsync(
        long linkedEndpointId,
        long? environmentId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Draft and non-draft response projections share the DraftResponseProjectionDto type.
    /// </summary>
    Task<DraftResponseProjectionDto> GetDraftResponseProjectionForEndpointAsync(
        long endpointId,
        CancellationToken cancellationToken = default);

    Task<DraftResponseProjectionDto> GetResponseProjectionForEndpointAsync(
        long endpointId,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyDictionary<long, DraftResponseProjectionDto>> GetResponseProjectionsForEndpointsAsync(
        IReadOnlyCollection<long> endpointIds,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<EndpointMonitoringInfoDto>> GetEndpointsForMonitoringAsync(
        long specId,
        long? specVersionId = null,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<EndpointPathDto>> GetEndpointPathsForProjectAsync(
        long projectId,
        CancellationToken cancellationToken = default);

    Task<SchemaSnapshotDto> GetSchemaSnapshotByPublicIdAsync(
        Guid schemaPublicId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Adds a project id to the Guid lookup, unlike GetSchemaSnapshotByPublicIdAsync, which takes
    /// the Guid alone.
    /// </summary>
    Task<SchemaSnapshotDto> GetSchemaSnapshotInProjectAsync(
        Guid schemaPublicId,
        long projectId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Same snapshot type, reached by internal long id.
    /// </summary>
    Task<SchemaSnapshotDto> GetSchemaSnapshotAsync(
        long schemaId,
        CancellationToken cancellationToken = default);
}
