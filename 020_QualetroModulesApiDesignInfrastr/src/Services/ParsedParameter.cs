namespace Qualetro.Modules.ApiDesign.Infrastructure.Services;

/// <summary>Parsed parameter from OpenAPI operation.</summary>
public record ParsedParameter(
    string Name,
    string In,
    bool Required,
    string? Description,
    string? SchemaType,
    string? SchemaFormat,
    string? SchemaJson,
    string? SchemaRef = null,
    string? ParameterComponentRef = null,
    string? DefaultValue = null,
    string? Example = null);
