/*
 * Immutable record of a component library, with its schema and response counts.
 */
namespace Qualetro.Modules.ApiDesign.Contracts.Dtos;

public record ComponentLibraryDto(Guid Id, string Name, string Description, string Scope, int SchemaCount, int ResponseCount, DateTime CreatedAt, DateTime? ModifiedAt, string? RowVersion = null);
