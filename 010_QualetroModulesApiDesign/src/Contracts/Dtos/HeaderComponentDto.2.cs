/*
 * Records that carry header components, either as a list with a separate total count or as one
 * detailed entry.
 */
namespace Qualetro.Modules.ApiDesign.Contracts.Dtos;

public record HeaderComponentListDto(
    List<HeaderComponentDto> Items,
    int TotalCount);

/// <summary>
/// RowVersion is optional and defaults to null, so callers may leave it out.
/// </summary>
public record HeaderComponentDetailDto(
    Guid Id,
    string Name,
    bool Required,
    string? Description,
    string SchemaType,
    string? SchemaFormat,
    Guid? SchemaId,
    string? SchemaName,
    string? Example,
    string? DefaultValue,
    bool IsDeprecated,
    DateTime CreatedAt,
    DateTime? ModifiedAt,
    string? RowVersion = null);
