/*
 * Immutable shared schema summary without the schema body; an omitted RowVersion defaults to null
 * and Kind to SchemaKind.Object.
 */
using Qualetro.Modules.ApiDesign.Domain.Enums;

namespace Qualetro.Modules.ApiDesign.Contracts.Dtos;

public record SharedSchemaDto(
    Guid Id,
    string Name,
    string Description,
    int Version,
    DateTime CreatedAt,
    DateTime? ModifiedAt,
    string? RowVersion = null,
    SchemaKind Kind = SchemaKind.Object);
