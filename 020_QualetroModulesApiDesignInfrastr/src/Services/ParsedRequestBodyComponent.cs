/*
 * Immutable, value-compared record of request body fields; only Name, ContentType and Required are
 * non-nullable.
 */
namespace Qualetro.Modules.ApiDesign.Infrastructure.Services;

public record ParsedRequestBodyComponent(
    string Name,
    bool Required,
    string? Description,
    string ContentType,
    string? SchemaJson,
    string? SchemaRef);
