/*
 * Immutable record of an auth type and mode, plus an optional source and an optional untyped
 * config.
 */
namespace Qualetro.Modules.Testing.Contracts.Dtos;

public record ResolvedAuthDto(
    string AuthType,
    string AuthMode,
    string? Source,
    object? Config);
