/*
 * Loads one documentation page by walking its chain of ownership: project, then documentation,
 * then version, then page. Each step matches a public id, skips soft-deleted rows and keeps only
 * the internal id, which then scopes the next query. The projects context resolves the project,
 * and the documentation context serves the rest. A missing link stops the chain with a not-found
 * error naming that level.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Documentation.Application.Queries.GetDocPageDetail;
using Qualetro.Modules.Documentation.Domain.Entities;
using Qualetro.Modules.Documentation.Domain.Enums;
using Qualetro.Modules.Documentation.Infrastructure.Data;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Documentation.Infrastructure.Handlers;

public class GetDocPageDetailQueryHandler(
    DocumentationDbContext dbContext,
    ProjectsDbContext projectsDbContext
) : IQueryHandler<GetDocPageDetailQuery, DocPageDetailDto>
{
    public async Task<DocPageDetailDto> Handle(
        GetDocPageDetailQuery request,
        CancellationToken cancellationToken)
    {
        // Documentation rows are filtered by this internal project id, not by the public one from
        // the request.
        var projectId =
            await projectsDbContext.RequireProjectIdAsync(
                request.ProjectPublicId,
                cancellationToken);

        // Matching the organization as well as the project means documentation from another tenant
        // is reported as not found.
        var documentation = await dbContext.Documentations
            .AsNoTracking()
            .Where(d =>
                d.PublicId == request.DocumentationPublicId &&
                d.ProjectId == projectId &&
                d.OrganizationId == request.OrganizationId &&
                !d.IsDeleted)
            .Select(d => new { d.Id })
            .FirstOrDefaultAsync(cancellationToken);

        if (documentation is null)
            throw new NotFoundException("Documentation not found.", "DOCUMENTATION_NOT_FOUND");

        // Scoping by the documentation id found above means a version public id belonging to other
        // documentation fails here.
        var version = await dbContext.DocVersions
            .AsNoTracking()
            .Where(v =>
                v.PublicId == request.VersionPublicId &&
                v.DocumentationId == documentation.Id &&
                !v.IsDeleted)
            .Select(v => new { v.Id })
            .FirstOrDefaultAsync(cancellationToken);

        if (version is null)
            throw new NotFoundException("Version not found.", "VERSION_NOT_FOUND");

        // The page is projected straight into the result, and its row version is returned as
        // Base64 text.
        var page = await dbContext.DocPages
            .AsNoTracking()
            .Where(p =>
                p.PublicId == request.PagePublicId &&
                p.DocVersionId == version.Id &&
                !p.IsDeleted)
            .Select(p => new DocPageDetailDto(
                p.PublicId,
                p.Title,
                p.Slug,
                p.Content,
                p.PageType,
                p.StructuredContent,
                p.Icon,
                p.CreatedAt,
                p.ModifiedAt,
                Convert.ToBase64String(p.RowVersion),
                p.IsLocked))
            .FirstOrDefaultAsync(cancellationToken);

        if (page is null)
            throw new NotFoundException("Page not found.", "PAGE_NOT_FOUND");

        return page;
    }
}
