/*
 * Carries a portal build's status, page count, size in bytes and duration in milliseconds.
 */
namespace Qualetro.Modules.Documentation.Application.Queries.GetPortalSettings;

public record PortalLastBuildDto(
    Guid Id,
    string Status,
    int PageCount,
    long FileSizeBytes,
    long DurationMs,
    DateTime CreatedAt);
