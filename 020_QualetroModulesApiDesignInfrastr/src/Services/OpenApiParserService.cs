/*
 * Immutable records carrying response, schema and parameter data from an OpenAPI document, keeping
 * schemas as JSON text beside optional reference strings.
 */
using Microsoft.OpenApi;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Services;

/// <summary>
/// The last three members default to null, so callers can omit them.
/// </summary>
public record ParsedResponse(
    int StatusCode,
    string? Description,
    string? ContentType,
    string? SchemaJson,
    string? SchemaRef = null,
    string? ResponseComponentRef = null,
    IReadOnlyList<ParsedResponseHeader>? Headers = null);

public record ParsedSchema(string Name, string? Description, string JsonSchema);
/// <summary>
/// Holds headers twice: as a nullable string and as an optional list.
/// </summary>
public record ParsedResponseComponent(string Name, string? Description, string? ContentType, string? SchemaJson, string? SchemaRef, string? Headers, IReadOnlyList<ParsedResponseHeader>? ResponseHeaders = null);
public record ParsedParameterComponent(string Name, string In, bool Required, string? Description, string? SchemaType, string? SchemaFormat, string? SchemaJson, string? SchemaRef);
