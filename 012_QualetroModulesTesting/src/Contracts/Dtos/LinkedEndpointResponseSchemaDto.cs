namespace Qualetro.Modules.Testing.Contracts.Dtos;

/// <summary>
/// Represents a documented response schema for a status code.
/// </summary>
/// <param name="StatusCode">The documented HTTP status code.</param>
/// <param name="SchemaJson">The response schema JSON, if known.</param>
/// <param name="SchemaId">The stored schema identity, if known.</param>
public record LinkedEndpointResponseSchemaDto(
    int StatusCode,
    string? SchemaJson,
    Guid? SchemaId);
