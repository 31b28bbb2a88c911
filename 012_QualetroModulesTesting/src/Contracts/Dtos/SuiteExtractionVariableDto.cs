/*
 * Immutable record of an extracted variable and the case, by order and name, that defines it.
 */
namespace Qualetro.Modules.Testing.Contracts.Dtos;

public record SuiteExtractionVariableDto(
    string VariableName,
    string Source,
    string? JsonPath,
    string? HeaderName,
    int DefinedByCaseOrder,
    string DefinedByCaseName);
