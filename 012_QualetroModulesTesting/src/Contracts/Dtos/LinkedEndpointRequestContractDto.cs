namespace Qualetro.Modules.Testing.Contracts.Dtos;

/// <summary>
/// Captures the request side of a linked endpoint's OpenAPI contract.
/// </summary>
/// <param name="HeaderParameters">Documented header parameters for the endpoint.</param>
/// <param name="HasRequestBody">Whether the endpoint declares a request body.</param>
/// <param name="RequestBodySchemaJson">Preferred request body schema JSON, if available.</param>
/// <param name="RequestBodyExample">Preferred request body example text, if available.</param>
/// <param name="RequestBodyContentType">Preferred request body content type.</param>
/// <param name="RequestBodyRequired">Whether the request body is required.</param>
/// <param name="ResponseSchemas">Documented response schemas keyed by status code.</param>
/// <param name="ComponentSchemasJson">The raw components.schemas JSON object string, if available.</param>
public record LinkedEndpointRequestContractDto(
    IReadOnlyList<LinkedEndpointHeaderParameterDto> HeaderParameters,
    bool HasRequestBody,
    string? RequestBodySchemaJson,
    string? RequestBodyExample,
    string? RequestBodyContentType,
    bool RequestBodyRequired,
    IReadOnlyList<LinkedEndpointResponseSchemaDto> ResponseSchemas,
    string? ComponentSchemasJson = null);
