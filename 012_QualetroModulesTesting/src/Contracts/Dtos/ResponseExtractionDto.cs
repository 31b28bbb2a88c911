/*
 * Immutable record naming a variable and where, by Source, JsonPath or HeaderName, its response
 * value comes from.
 */
namespace Qualetro.Modules.Testing.Contracts.Dtos;

public record ResponseExtractionDto(
    Guid Id,
    string VariableName,
    string Source,
    string? JsonPath,
    string? HeaderName,
    int Order);
