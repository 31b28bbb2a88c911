namespace Qualetro.Modules.ApiDesign.Contracts.Dtos;

/// <summary>
/// Data transfer object representing the result of an OpenAPI specification import operation.
/// </summary>
/// <param name="Success">Indicates whether the import was successful.</param>
/// <param name="SpecificationId">The unique identifier of the imported specification if successful; otherwise null.</param>
/// <param name="Name">The title of the imported specification if successful; otherwise null.</param>
/// <param name="Version">The version of the imported specification if successful; otherwise null.</param>
/// <param name="Errors">List of validation errors if the import failed; otherwise empty.</param>
/// <param name="Warnings">List of validation warnings if the import failed; otherwise empty.</param>
/// <param name="EndpointCount">The number of endpoints imported from the specification.</param>
/// <param name="SchemaCount">The number of schemas imported from the specification components.</param>
/// <param name="ResponseComponentCount">The number of response components imported from the specification.</param>
/// <param name="ParameterComponentCount">The number of parameter components imported from the specification.</param>
/// <param name="SecuritySchemeComponentCount">The number of security scheme components imported from the specification.</param>
/// <param name="RequestBodyComponentCount">The number of request body components imported from the specification.</param>
/// <param name="HeaderComponentCount">The number of header components imported from the specification.</param>
/// <param name="FolderCount">The number of folders created from distinct first path segments.</param>
/// <param name="LinkedSchemaCount">The number of endpoints where request or response schemas were linked to reusable spec-level schemas.</param>
/// <param name="InlineSchemaCount">The number of endpoints where at least one schema could not be linked and is stored as ApiSchemaData.</param>
/// <param name="WasConverted">Indicates whether the original input was converted from Swagger 2.0 to OpenAPI 3.0 before import.</param>
/// <param name="DetectedOpenApiVersion">The OpenAPI spec version detected from the input before conversion (e.g. "2.0", "3.0.0", "3.1.0").</param>
public record ImportResultDto(
    bool Success,
    Guid? SpecificationId,
    string? Name,
    string? Version,
    IReadOnlyList<ValidationErrorDto> Errors,
    IReadOnlyList<ValidationWarningDto> Warnings,
    int EndpointCount = 0,
    int SchemaCount = 0,
    int ResponseComponentCount = 0,
    int ParameterComponentCount = 0,
    int SecuritySchemeComponentCount = 0,
    int RequestBodyComponentCount = 0,
    int HeaderComponentCount = 0,
    int FolderCount = 0,
    int LinkedSchemaCount = 0,
    int InlineSchemaCount = 0,
    bool WasConverted = false,
    string? DetectedOpenApiVersion = null);
