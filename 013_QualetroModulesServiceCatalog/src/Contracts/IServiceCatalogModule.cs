/*
 * Contract other modules call to read the service catalog: a spec's dependencies and dependents,
 * an organization's external services, and impact analysis of proposed endpoint changes. Every
 * method takes internal numeric ids rather than the public Guids used by commands.
 */
using Qualetro.Modules.ServiceCatalog.Contracts.Dtos;

namespace Qualetro.Modules.ServiceCatalog.Contracts;

public interface IServiceCatalogModule
{
    /// <summary>
    /// Returns dependency records for the spec given by its internal numeric id.
    /// </summary>
    Task<IReadOnlyList<SpecDependencyDto>> GetSpecDependenciesAsync(
        long specId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Dependency records in the reverse direction, where the spec is the target.
    /// </summary>
    Task<IReadOnlyList<SpecDependencyDto>> GetSpecDependentsAsync(
        long specId,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<ExternalServiceDto>> GetExternalServicesAsync(
        long organizationId,
        CancellationToken cancellationToken = default);

    Task<ImpactAnalysisResult> AnalyzeEndpointImpactAsync(
        long organizationId,
        long endpointId,
        EndpointChangeDescriptor change,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes a list of change descriptors for one spec, where the endpoint variant above takes a
    /// single change.
    /// </summary>
    Task<ImpactAnalysisResult> AnalyzeSpecImpactAsync(
        long organizationId,
        long specId,
        IReadOnlyList<EndpointChangeDescriptor> changes,
        CancellationToken cancellationToken = default);
}
