namespace Qualetro.Modules.ApiDesign.Contracts.Dtos;

/// <summary>
/// Shared response component summary for list views
/// </summary>
public record SharedResponseDto(
    Guid Id,
    string Name,
    string? Description,
    string ContentType,
    int Version,
    DateTime CreatedAt,
    DateTime? ModifiedAt,
    string? RowVersion = null);

/// <summary>
/// Detailed shared response for editor view
/// </summary>
public record SharedResponseDetailDto(
    Guid Id,
    string Name,
    string? Description,
    string ContentType,
    string? SchemaJson,
    string Headers,
    string? Example,
    int Version,
    int UsedByCount,
    DateTime CreatedAt,
    DateTime? ModifiedAt,
    string? RowVersion = null);

/// <summary>
/// List response with pagination
/// </summary>
public record SharedResponseListDto(
    List<SharedResponseDto> Items,
    int TotalCount);

/// <summary>
/// Shared response usage record (where used)
/// </summary>
public record SharedComponentUsageDto(
    Guid Id,
    Guid SharedComponentId,
    string SharedComponentName,
    string ComponentType,
    string LibraryScope,
    int LinkedVersion,
    int CurrentVersion,
    bool HasUpdate,
    string? LocalOverrideName);
