/*
 * Immutable record pairing an assertion's definition with an optional actual value, a pass flag
 * and an optional error message.
 */
namespace Qualetro.Modules.Testing.Contracts.Dtos;

public record AssertionResultDto(
    Guid AssertionId,
    string Type,
    string Operator,
    string Target,
    string ExpectedValue,
    string? ActualValue,
    bool Passed,
    string? ErrorMessage);
