/*
 * Describes a query for the portal build history of one documentation. Callers need the
 * docs:manage-portal permission and at least the Viewer role on the project, and the result is a
 * read-only list of PortalBuildDto.
 */
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Documentation.Application.Queries.GetPortalBuilds;

/// <summary>
/// Lists portal build history for a given documentation.
/// </summary>
[RequirePermission("docs:manage-portal")]
[RequireProjectAccess(TeamProjectRole.Viewer)]
public record GetPortalBuildsQuery(
    Guid ProjectPublicId,
    Guid DocumentationPublicId,
    long OrganizationId
) : IQuery<IReadOnlyList<PortalBuildDto>>, IProjectScoped;

/// <summary>
/// Each build is one entry. Status is plain text rather than an enum, and ErrorMessage may be null.
/// </summary>
public record PortalBuildDto(
    Guid Id,
    Guid DocVersionId,
    int DocVersionNumber,
    string Status,
    string? ErrorMessage,
    int PageCount,
    long FileSizeBytes,
    long DurationMs,
    string BlobStoragePath,
    DateTime CreatedAt
);
