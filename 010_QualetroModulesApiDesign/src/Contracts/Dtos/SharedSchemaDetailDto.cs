/*
 * Immutable shared schema record carrying its JSON Schema text, version and usage count.
 */
namespace Qualetro.Modules.ApiDesign.Contracts.Dtos;

public record SharedSchemaDetailDto(Guid Id, string Name, string Description, string JsonSchema, int Version, int UsedByCount, DateTime CreatedAt, DateTime? ModifiedAt, string? RowVersion = null);
