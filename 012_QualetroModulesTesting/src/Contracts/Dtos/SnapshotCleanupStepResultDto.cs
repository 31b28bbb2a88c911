/*
 * Immutable record of one cleanup step's outcome; StatusCode and Error can be null.
 */
namespace Qualetro.Modules.Testing.Contracts.Dtos;

public record SnapshotCleanupStepResultDto(
    int Order,
    string Method,
    string Url,
    bool Success,
    int? StatusCode,
    string? Error,
    long ElapsedMilliseconds);
