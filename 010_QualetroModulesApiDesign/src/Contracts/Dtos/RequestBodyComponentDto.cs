namespace Qualetro.Modules.ApiDesign.Contracts.Dtos;

/// <summary>
/// RequestBody component summary DTO for list view.
/// </summary>
public record RequestBodyComponentDto(
    Guid Id,
    string Name,
    bool Required,
    string? Description,
    string ContentType,
    DateTime CreatedAt,
    DateTime? ModifiedAt,
    bool IsDeprecated = false,
    string? RowVersion = null);
