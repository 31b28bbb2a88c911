/*
 * Immutable record of an environment's auth settings, with an untyped Config and a
 * HasLiteralSecret flag that defaults to false.
 */
namespace Qualetro.Modules.Testing.Contracts.Dtos;

public record EnvironmentAuthDto(
    Guid Id,
    Guid EnvironmentId,
    string AuthType,
    object Config,
    DateTime CreatedAt,
    DateTime? ModifiedAt,
    bool HasLiteralSecret = false);
