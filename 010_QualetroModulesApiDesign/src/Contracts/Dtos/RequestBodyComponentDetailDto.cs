namespace Qualetro.Modules.ApiDesign.Contracts.Dtos;

/// <summary>
/// RequestBody component detail DTO for drill-down view.
/// </summary>
public record RequestBodyComponentDetailDto(
    Guid Id,
    string Name,
    bool Required,
    string? Description,
    string ContentType,
    string? SchemaJson,
    Guid? SchemaId,
    string? SchemaName,
    string? Example,
    DateTime CreatedAt,
    DateTime? ModifiedAt,
    bool IsDeprecated = false,
    string? RowVersion = null);
