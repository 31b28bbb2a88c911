/*
 * Outcome of a trial auth call: status, timing, optional error and resolved auth type.
 */
namespace Qualetro.Modules.Testing.Contracts.Dtos;

public record TestAuthResultDto(
    bool Success,
    int StatusCode,
    string StatusText,
    long ResponseTimeMs,
    string? Error,
    string ResolvedAuthType
);
