namespace Qualetro.Modules.ApiDesign.Infrastructure.Services;

/// <summary>Parsed request body from OpenAPI operation (e.g. application/json with schema).</summary>
public record ParsedRequestBody(
    string? ContentType,
    bool Required,
    string? Description,
    string? SchemaJson,
    string? SchemaRef = null,
    string? RequestBodyComponentRef = null);
