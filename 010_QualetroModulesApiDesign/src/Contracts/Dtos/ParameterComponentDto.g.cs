namespace Qualetro.Modules.ApiDesign.Contracts.Dtos;

/// <summary>
/// Parameter component DTO
/// </summary>
public record ParameterComponentDto(
    Guid Id,
    string Name,
    string Location,
    bool Required,
    string Description,
    string SchemaType,
    DateTime CreatedAt,
    DateTime? ModifiedAt,
    bool IsDeprecated = false,
    string? RowVersion = null
);

/// <summary>
/// Detailed parameter component with complete information
/// </summary>
public record ParameterComponentDetailDto(
    Guid Id,
    string Name,
    string Location,
    bool Required,
    string Description,
    string SchemaType,
    string SchemaFormat,
    Guid? SchemaId,
    string? SchemaName,
    string? Example,
    string? DefaultValue,
    bool IsDeprecated,
    DateTime CreatedAt,
    DateTime? ModifiedAt,
    string? RowVersion = null
);

/// <summary>
/// List of parameter components with pagination
/// </summary>
public record ParameterComponentListDto(
    List<ParameterComponentDto> Items,
    int TotalCount
);
