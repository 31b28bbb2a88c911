/*
 * Immutable request summary that carries only a header count, not the headers, plus an optional
 * timeout and modification time.
 */
namespace Qualetro.Modules.Testing.Contracts.Dtos;

public record RequestConfigDto(
    Guid Id,
    string Method,
    string Url,
    string? ContentType,
    int? TimeoutMs,
    int HeaderCount,
    DateTime CreatedAt,
    DateTime? ModifiedAt);
