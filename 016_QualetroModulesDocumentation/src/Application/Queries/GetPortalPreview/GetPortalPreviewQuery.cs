/*
 * Declares a query for one portal preview, picked by PreviewPublicId within a project's
 * documentation, returning its status and outcome.
 */
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Documentation.Application.Queries.GetPortalPreview;

[RequirePermission("docs:manage-portal")]
[RequireProjectAccess(TeamProjectRole.Viewer)]
public record GetPortalPreviewQuery(
    Guid ProjectPublicId,
    Guid DocumentationPublicId,
    Guid PreviewPublicId,
    long OrganizationId) : IQuery<PortalPreviewDto>, IProjectScoped;

/// <summary>
/// PreviewUrl, ExpiresAt and ErrorMessage are nullable, so any of them may be absent for a preview.
/// </summary>
public record PortalPreviewDto(
    Guid Id,
    string Status,
    string? PreviewUrl,
    DateTime? ExpiresAt,
    int PageCount,
    string? ErrorMessage);
