/*
 * Two immutable records carry response component data: a summary form, and a detail form that adds
 * schema, header and example fields.
 */
namespace Qualetro.Modules.ApiDesign.Contracts.Dtos;

/// <summary>
/// IsDeprecated and RowVersion default to false and null, so callers may omit them.
/// </summary>
public record ResponseComponentDto(
    Guid Id,
    string Name,
    string? Description,
    string ContentType,
    DateTime CreatedAt,
    DateTime? ModifiedAt,
    bool IsDeprecated = false,
    string? RowVersion = null
);

/// <summary>
/// Headers is a string, separate from the optional ResponseHeaders list.
/// </summary>
public record ResponseComponentDetailDto(
    Guid Id,
    string Name,
    string? Description,
    string ContentType,
    string? SchemaJson,
    Guid? SchemaId,
    string? SchemaName,
    string? Headers,
    string? Example,
    DateTime CreatedAt,
    DateTime? ModifiedAt,
    bool IsDeprecated = false,
    string? RowVersion = null,
    List<ResponseHeaderDto>? ResponseHeaders = null
);
