/*
 * One change at a path, with old and new values both optional.
 */
namespace Qualetro.Modules.Dashboard.Contracts.Dtos;

public record DriftChangeDto(
    string Path,
    string ChangeType,
    string? OldValue,
    string? NewValue);
