/*
 * Bundles a schema's two identifiers, JSON schema text, spec name, optional base path and property
 * list.
 */
namespace Qualetro.Modules.ApiDesign.Contracts.Dtos;

public record SchemaAiContextDto(
    long Id,
    Guid PublicId,
    string Name,
    string? Description,
    string JsonSchema,
    string SpecName,
    string? SpecBasePath,
    IReadOnlyList<SchemaPropertyContextDto> Properties
);
