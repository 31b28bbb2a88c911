/*
 * Maps between public Guids and internal long ids for specs, spec versions, endpoints and schemas,
 * and finds the parent spec or project of an id. Single lookups return nullable values, so null
 * means no id came back. Variants named InProject or InSpec add a parent id that scopes the
 * search, and batch variants take collections and return dictionaries from input key to resolved
 * value.
 */
namespace Qualetro.Modules.ApiDesign.Contracts;

public interface IApiDesignLookup
{
    Task<long?> GetSpecIdByPublicIdAsync(
        Guid specPublicId,
        CancellationToken cancellationToken = default);

    Task<long?> GetSpecIdInProjectAsync(
        Guid specPublicId,
        long projectId,
        CancellationToken cancellationToken = default);

    // Resolve a SpecVersion's internal PK from its public GUID.
    Task<long?> GetSpecVersionIdByPublicIdAsync(
        Guid versionPublicId,
        CancellationToken cancellationToken = default);

    Task<long?> GetSpecVersionIdInSpecAsync(
        Guid versionPublicId,
        long specId,
        CancellationToken cancellationToken = default);

    Task<long?> GetEndpointIdByPublicIdAsync(
        Guid endpointPublicId,
        CancellationToken cancellationToken = default);

    Task<long?> GetEndpointIdInProjectAsync(
        Guid endpointPublicId,
        long projectId,
        CancellationToken cancellationToken = default);

    Task<Guid?> GetEndpointPublicIdByIdAsync(
        long endpointId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Runs the opposite direction of GetEndpointIdsByPublicIdsAsync: keys are internal ids and
    /// values are public Guids.
    /// </summary>
    Task<IReadOnlyDictionary<long, Guid>> GetEndpointPublicIdsByIdsAsync(
        IReadOnlyCollection<long> endpointIds,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyDictionary<Guid, long>> GetEndpointIdsByPublicIdsAsync(
        IReadOnlyCollection<Guid> endpointPublicIds,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyDictionary<Guid, long>> GetEndpointIdsInProjectAsync(
        IReadOnlyCollection<Guid> endpointPublicIds,
        long projectId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns a non-nullable list of endpoint ids rather than a single nullable id.
    /// </summary>
    Task<IReadOnlyList<long>> GetEndpointIdsBySpecPublicIdAsync(
        Guid specPublicId,
        CancellationToken cancellationToken = default);

    Task<long?> GetSchemaIdByPublicIdAsync(
        Guid schemaPublicId,
        CancellationToken cancellationToken = default);

    Task<long?> GetSchemaIdInProjectAsync(
        Guid schemaPublicId,
        long projectId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Accepts any IEnumerable and maps long keys to long values.
    /// </summary>
    Task<IReadOnlyDictionary<long, long>> GetSpecIdsByEndpointIdsAsync(
        IEnumerable<long> endpointIds,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Both parent lookups take an organization id alongside the child id and return a nullable
    /// project id.
    /// </summary>
    Task<long?> GetProjectIdBySpecIdAsync(
        long specId,
        long organizationId,
        CancellationToken cancellationToken = default);

    Task<long?> GetProjectIdByEndpointIdAsync(
        long endpointId,
        long organizationId,
        CancellationToken cancellationToken = default);
}
