/*
 * Declares a project-scoped query that names a documentation version by three public IDs plus an
 * organization ID, and the result shape it expects: publish status, approval and build times,
 * flags, and an optional latest portal preview.
 */
using MediatR;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Documentation.Application.Queries.GetDocVersionPublishState;

[RequirePermission("docs:read")]
[RequireProjectAccess(TeamProjectRole.Viewer)]
public record GetDocVersionPublishStateQuery(
    Guid ProjectPublicId,
    Guid DocumentationPublicId,
    Guid DocVersionPublicId,
    long OrganizationId) : IQuery<DocVersionPublishStateDto>, IProjectScoped;

public record DocVersionPublishStateDto(
    string Status,
    string Visibility,
    DateTime? ApprovedAt,
    bool RequireApproval,
    bool PortalEnabled,
    DateTime? LastContentEditedAt,
    DateTime? LastSuccessfulBuildAt,
    bool HasUnpublishedChanges,
    LatestPortalPreviewDto? LatestPreview);

/// <summary>
/// LatestPreview may be null. In a preview, ExpiresAt may also be null, while CreatedAt is always
/// set.
/// </summary>
public record LatestPortalPreviewDto(
    Guid Id,
    string Status,
    DateTime? ExpiresAt,
    DateTime CreatedAt);
