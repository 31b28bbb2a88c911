/*
 * Returns the revision history of one documentation page, newest first, with each revision
 * author's name and avatar. Handle first calls ResolvePageIdAsync, which walks the project,
 * documentation, version and page public ids down to the page's internal id and throws
 * NotFoundException at the first missing or deleted link. It then reads the page's revisions,
 * fetches their distinct authors from the identity module in one call, and joins the two in
 * memory.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Documentation.Application.Queries.GetDocPageRevisions;
using Qualetro.Modules.Documentation.Infrastructure.Data;
using Qualetro.Modules.Identity.Contracts;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Documentation.Infrastructure.Handlers;

public class GetDocPageRevisionsQueryHandler : IQueryHandler<GetDocPageRevisionsQuery, IReadOnlyList<DocPageRevisionDto>>
{
    private readonly DocumentationDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;
    private readonly IIdentityModule _identityModule;

    public GetDocPageRevisionsQueryHandler(
        DocumentationDbContext dbContext,
        ProjectsDbContext projectsDbContext,
        IIdentityModule identityModule)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
        _identityModule = identityModule;
    }

    public async Task<IReadOnlyList<DocPageRevisionDto>> Handle(GetDocPageRevisionsQuery request, CancellationToken cancellationToken)
    {
        // The chain is resolved before any revision is read, so a bad or foreign id gives a
        // not-found error rather than an empty list.
        var pageId = await ResolvePageIdAsync(
            _dbContext,
            _projectsDbContext,
            request.ProjectPublicId,
            request.DocumentationPublicId,
            request.VersionPublicId,
            request.PagePublicId,
            request.OrganizationId,
            cancellationToken);

        var rows = await _dbContext.DocPageRevisions.AsNoTracking()
            .Where(r => r.DocPageId == pageId)
            .OrderByDescending(r => r.CreatedAt)
            .Select(r => new { r.PublicId, r.CreatedAt, r.CreatedBy })
            .ToListAsync(cancellationToken);

        // Revisions without an author are skipped and repeats removed, so authors 7, 7, null, 9
        // give the request [7, 9].
        var userIds = rows
            .Where(r => r.CreatedBy.HasValue)
            .Select(r => r.CreatedBy!.Value)
            .Distinct()
            .ToList();

        // The identity module is not called when no revision has an author.
        var users = userIds.Count > 0
            ? await _identityModule.GetUsersByIdsAsync(userIds, cancellationToken)
            : Array.Empty<Identity.Contracts.Dtos.UserBasicDto>();

        var usersById = users.ToDictionary(u => u.Id);

        return rows
            .Select(r =>
            {
                // An author id the identity module did not return leaves the name and avatar null
                // instead of failing the request.
                var user = r.CreatedBy.HasValue ? usersById.GetValueOrDefault(r.CreatedBy.Value) : null;
                return new DocPageRevisionDto(
                    Id: r.PublicId,
                    CreatedAt: r.CreatedAt,
                    CreatedByName: user?.Name,
                    CreatedByAvatarUrl: user?.AvatarUrl);
            })
            .ToList();
    }

    /// <summary>
    /// Resolve a page public id to its internal Long id, verifying the full
    /// (project, documentation, version, page) chain in the same org.
    /// </summary>
    internal static async Task<long> ResolvePageIdAsync(
        DocumentationDbContext dbContext,
        ProjectsDbContext projectsDbContext,
        Guid projectPublicId,
        Guid documentationPublicId,
        Guid versionPublicId,
        Guid pagePublicId,
        long organizationId,
        CancellationToken cancellationToken)
    {
        // The resolved project id scopes the documentation lookup below.
        var projectId = await projectsDbContext.RequireProjectIdAsync(projectPublicId, cancellationToken);

        // Only this step checks the organization; version and page are then matched by their
        // parent's internal id, which keeps them inside the same organization.
        var documentation = await dbContext.Documentations.AsNoTracking()
            .Where(d => d.PublicId == documentationPublicId
                && d.ProjectId == projectId
                && d.OrganizationId == organizationId
                && !d.IsDeleted)
            .Select(d => new { d.Id })
            .FirstOrDefaultAsync(cancellationToken);

        if (documentation is null)
            throw new NotFoundException("Documentation not found.", "DOCUMENTATION_NOT_FOUND");

        var version = await dbContext.DocVersions.AsNoTracking()
            .Where(v => v.PublicId == versionPublicId
                && v.DocumentationId == documentation.Id
                && !v.IsDeleted)
            .Select(v => new { v.Id })
            .FirstOrDefaultAsync(cancellationToken);

        if (version is null)
            throw new NotFoundException("Version not found.", "VERSION_NOT_FOUND");

        var pageId = await dbContext.DocPages.AsNoTracking()
            .Where(p => p.PublicId == pagePublicId && p.DocVersionId == version.Id && !p.IsDeleted)
            .Select(p => (long?)p.Id)
            .FirstOrDefaultAsync(cancellationToken);

        if (pageId is null)
            throw new NotFoundException("Page not found.", "PAGE_NOT_FOUND");

        return pageId.Value;
    }
}
