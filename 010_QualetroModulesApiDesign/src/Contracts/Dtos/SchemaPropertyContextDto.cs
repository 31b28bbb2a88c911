/*
 * Describes one schema property; its description, format, example and enum values may be null.
 */
namespace Qualetro.Modules.ApiDesign.Contracts.Dtos;

public record SchemaPropertyContextDto(
    string Name,
    string Type,
    bool Required,
    string? Description,
    string? Format,
    string? Example,
    IReadOnlyList<string>? EnumValues
);
