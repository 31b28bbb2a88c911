/*
 * Reports the publish state of one documentation version. It first maps the project's public id to
 * its internal id, then loads the documentation within that project and the version within that
 * documentation, skipping soft-deleted rows. Next it gathers the newest content edit time, the
 * latest successful portal build time and the newest preview, and compares the edit and build
 * times to flag unpublished changes. The queries are awaited one after another because they share
 * the same context instances.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Documentation.Application.Queries.GetDocVersionPublishState;
using Qualetro.Modules.Documentation.Domain.Enums;
using Qualetro.Modules.Documentation.Infrastructure.Data;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Documentation.Infrastructure.Handlers;

public class GetDocVersionPublishStateQueryHandler : IQueryHandler<GetDocVersionPublishStateQuery, DocVersionPublishStateDto>
{
    private readonly DocumentationDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;

    public GetDocVersionPublishStateQueryHandler(
        DocumentationDbContext dbContext,
        ProjectsDbContext projectsDbContext)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
    }

    public async Task<DocVersionPublishStateDto> Handle(GetDocVersionPublishStateQuery request, CancellationToken cancellationToken)
    {
        var projectId = await _projectsDbContext.RequireProjectIdAsync(request.ProjectPublicId, cancellationToken);

        // Filtering by projectId means documentation that belongs to another project is reported
        // as not found rather than exposed.
        var documentation = await _dbContext.Documentations
            .Where(d => d.PublicId == request.DocumentationPublicId && d.ProjectId == projectId && !d.IsDeleted)
            .Select(d => new { d.Id, d.PortalEnabled, d.RequireApproval })
            .FirstOrDefaultAsync(cancellationToken);

        if (documentation == null)
        {
            throw new NotFoundException("Documentation not found.", "DOCUMENTATION_NOT_FOUND");
        }

        // The version is matched under documentation.Id, so a version id that belongs to different
        // documentation also ends up as not found.
        var version = await _dbContext.DocVersions
            .Where(v => v.PublicId == request.DocVersionPublicId && v.DocumentationId == documentation.Id && !v.IsDeleted)
            .Select(v => new { v.Id, v.Status, v.Visibility, v.ApprovedAt })
            .FirstOrDefaultAsync(cancellationToken);

        if (version == null)
        {
            throw new NotFoundException("Documentation version not found.", "DOC_VERSION_NOT_FOUND");
        }

        // Max(ModifiedAt ?? CreatedAt) across pages, tree items, snippets, and API spec snapshots
        var lastContentEditedAt = await GetLastContentEditedAtAsync(version.Id, cancellationToken);

        // Last successful portal build, if any
        var lastSuccessfulPortalBuildAt = await _dbContext.PortalBuilds
            .Where(b => b.DocVersionId == version.Id && b.Status == PortalBuildStatus.Success)
            .MaxAsync(b => (DateTime?)b.CreatedAt, cancellationToken);

        // Latest preview (any status)
        var latestPreviewEntity = await _dbContext.PortalPreviews
            .AsNoTracking()
            .Where(p => p.DocVersionId == version.Id)
            .OrderByDescending(p => p.CreatedAt)
            .Select(p => new { p.PublicId, p.Status, p.ExpiresAt, p.CreatedAt })
            .FirstOrDefaultAsync(cancellationToken);

        // Enum values are sent as lowercase strings; a missing preview gives null rather than an
        // empty object.
        var latestPortalPreview = latestPreviewEntity == null
            ? null
            : new LatestPortalPreviewDto(
                latestPreviewEntity.PublicId,
                latestPreviewEntity.Status.ToString().ToLowerInvariant(),
                latestPreviewEntity.ExpiresAt,
                latestPreviewEntity.CreatedAt);

        // With no successful build this is true even if there is no content. With a build at 10:00
        // and an edit at 10:05 it is true. An edit at 09:55, or at exactly 10:00, gives false.
        // With a build but no content it is false.
        var hasUnpublishedChanges =
            !lastSuccessfulPortalBuildAt.HasValue ||
            (lastContentEditedAt.HasValue && lastContentEditedAt.Value > lastSuccessfulPortalBuildAt.Value);

        return new DocVersionPublishStateDto(
            version.Status.ToString().ToLowerInvariant(),
            version.Visibility.ToString().ToLowerInvariant(),
            version.ApprovedAt,
            documentation.RequireApproval,
            documentation.PortalEnabled,
            lastContentEditedAt,
            lastSuccessfulPortalBuildAt,
            hasUnpublishedChanges,
            latestPortalPreview);
    }

    /// <summary>
    /// Global query filters are bypassed, so rows those filters would hide still count toward the
    /// latest edit time. Casting to DateTime? makes each MaxAsync return null for an empty set
    /// instead of throwing.
    /// </summary>
    private async Task<DateTime?> GetLastContentEditedAtAsync(long versionId, CancellationToken ct)
    {
        var pageMax = await _dbContext.DocPages
            .IgnoreQueryFilters()
            .Where(p => p.DocVersionId == versionId)
            .MaxAsync(p => (DateTime?)(p.ModifiedAt ?? p.CreatedAt), ct);

        var folderMax = await _dbContext.DocTreeItems
            .IgnoreQueryFilters()
            .Where(t => t.DocVersionId == versionId)
            .MaxAsync(t => (DateTime?)(t.ModifiedAt ?? t.CreatedAt), ct);

        var snippetMax = await _dbContext.DocSnippets
            .IgnoreQueryFilters()
            .Where(s => s.DocVersionId == versionId)
            .MaxAsync(s => (DateTime?)(s.ModifiedAt ?? s.CreatedAt), ct);

        var contractMax = await _dbContext.ApiSpecSnapshots
            .IgnoreQueryFilters()
            .Where(s => s.DocVersionId == versionId)
            .MaxAsync(s => (DateTime?)(s.ModifiedAt ?? s.CreatedAt), ct);

        // Max over nullable values skips nulls, so the result is null only when all four sources
        // have no rows.
        return new[] { pageMax, folderMax, snippetMax, contractMax }.Max();
    }
}
