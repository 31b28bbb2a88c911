/*
 * Contract exposing three async lookups, each taking a numeric id and an optional cancellation
 * token and returning a nullable context DTO for an endpoint, schema or spec.
 */
using Qualetro.Modules.ApiDesign.Contracts.Dtos;

namespace Qualetro.Modules.ApiDesign.Contracts;

public interface IApiDesignAiContext
{
    /// <summary>
    /// The nullable result type lets implementations return null instead of a DTO, so callers must
    /// check before use.
    /// </summary>
    Task<EndpointAiContextDto?> GetEndpointAiContextAsync(
        long endpointId,
        CancellationToken cancellationToken = default);

    Task<SchemaAiContextDto?> GetSchemaAiContextAsync(
        long schemaId,
        CancellationToken cancellationToken = default);

    Task<SpecAnalysisContextDto?> GetSpecAnalysisContextAsync(
        long specId,
        CancellationToken cancellationToken = default);
}
