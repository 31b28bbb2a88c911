namespace Qualetro.Modules.Security.Domain.Scanning;

/// <summary>
/// Parsed representation of an OpenAPI endpoint mirroring api_catalog_entries columns.
/// </summary>
/// <param name="Id">Catalog entry id (same as EndpointId used by the orchestration).</param>
/// <param name="Path">String-form URL path e.g. /api/v1/cases/{id}.</param>
/// <param name="Method">HTTP method uppercase.</param>
/// <param name="Parameters">Query, path, header, and cookie parameters.</param>
/// <param name="RequestBodySchemaJson">JSON schema of request body as stored in catalog; null if absent.</param>
/// <param name="Responses">Response schemas keyed by status code.</param>
/// <param name="Tags">OpenAPI tags on this operation.</param>
/// <param name="RequiresAuthentication">The operation names a security scheme.</param>
public sealed record EndpointDescriptor(
    long Id,
    string Path,
    string Method,
    IReadOnlyList<ParameterInfo> Parameters,
    string? RequestBodySchemaJson,
    IReadOnlyList<ResponseInfo> Responses,
    IReadOnlyList<string> Tags,
    bool RequiresAuthentication = false);

/// <summary>
/// A single parameter (path, query, header, or cookie) from an OpenAPI operation.
/// </summary>
public sealed record ParameterInfo(
    string Name,
    string In,
    bool Required,
    string? Format);

/// <summary>
/// A response declaration for a specific HTTP status code.
/// </summary>
public sealed record ResponseInfo(
    int StatusCode,
    string? SchemaJson);
