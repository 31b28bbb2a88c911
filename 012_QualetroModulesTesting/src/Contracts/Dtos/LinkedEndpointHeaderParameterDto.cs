namespace Qualetro.Modules.Testing.Contracts.Dtos;

/// <summary>
/// Represents a documented OpenAPI header parameter.
/// </summary>
/// <param name="Name">The header name.</param>
/// <param name="Required">Whether the header is required.</param>
/// <param name="SchemaType">The header schema type, if known.</param>
/// <param name="Example">The documented example value, if any.</param>
/// <param name="DefaultValue">The documented default value, if any.</param>
/// <param name="Description">The documented description, if any.</param>
public record LinkedEndpointHeaderParameterDto(
    string Name,
    bool Required,
    string? SchemaType,
    string? Example,
    string? DefaultValue,
    string? Description);
