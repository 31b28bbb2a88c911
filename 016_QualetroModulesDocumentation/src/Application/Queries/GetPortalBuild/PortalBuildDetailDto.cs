/*
 * Holds the details of a single portal build, the result type that GetPortalBuildQuery declares
 * through IQuery.
 */
namespace Qualetro.Modules.Documentation.Application.Queries.GetPortalBuild;

public record PortalBuildDetailDto(
    Guid Id,
    Guid DocVersionId,
    int DocVersionNumber,
    string Status,
    string? ErrorMessage,
    string? BuildLog,
    int PageCount,
    long FileSizeBytes,
    long DurationMs,
    string? BlobStoragePath,
    DateTime CreatedAt);
