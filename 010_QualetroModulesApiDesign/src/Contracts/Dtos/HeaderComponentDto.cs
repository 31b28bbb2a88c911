/*
 * Immutable record describing a header component, with an optional description and schema type.
 */
namespace Qualetro.Modules.ApiDesign.Contracts.Dtos;

/// <summary>
/// IsDeprecated defaults to false and RowVersion defaults to null when the caller leaves them out.
/// </summary>
public record HeaderComponentDto(
    Guid Id,
    string Name,
    bool Required,
    string? Description,
    string? SchemaType,
    DateTime CreatedAt,
    DateTime? ModifiedAt,
    bool IsDeprecated = false,
    string? RowVersion = null);
