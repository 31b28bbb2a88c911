/*
 * Immutable record holding one assertion's type, operator, target, expected value, enabled flag
 * and order.
 */
namespace Qualetro.Modules.Testing.Contracts.Dtos;

public record AssertionDto(
    Guid Id,
    string Type,
    string Operator,
    string Target,
    string ExpectedValue,
    bool IsEnabled,
    int Order);
