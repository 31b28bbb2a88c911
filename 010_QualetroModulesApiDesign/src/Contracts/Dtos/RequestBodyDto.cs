namespace Qualetro.Modules.ApiDesign.Contracts.Dtos;

/// <summary>
/// DTO for request body definitions.
/// </summary>
public record RequestBodyDto(
    Guid Id,
    string ContentType,
    bool Required,
    string? Description,
    string SchemaJson,
    string? Example,
    Guid? SchemaId = null,
    string? SchemaName = null,
    string? RowVersion = null,
    Guid? RequestBodyComponentId = null,
    string? RequestBodyComponentName = null,
    string? ExampleFixtureName = null,
    string? ExampleFixturePipe = null);
