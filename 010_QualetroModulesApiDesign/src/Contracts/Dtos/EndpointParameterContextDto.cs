/*
 * Immutable record describing one endpoint parameter: its name, location and required flag, plus
 * an optional schema type and description.
 */
namespace Qualetro.Modules.ApiDesign.Contracts.Dtos;

public record EndpointParameterContextDto(
    string Name,
    string Location,
    string? SchemaType,
    bool Required,
    string? Description);
