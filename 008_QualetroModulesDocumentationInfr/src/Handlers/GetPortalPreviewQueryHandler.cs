/*
 * Resolves one portal preview in three chained lookups. The project's public id is first turned
 * into an internal id through the projects database, then the documentation must match that
 * project and not be deleted, and only then is the preview read under that documentation. A failed
 * documentation or preview lookup throws NotFoundException with its own error code.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Documentation.Application.Queries.GetPortalPreview;
using Qualetro.Modules.Documentation.Infrastructure.Data;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;
using MediatR;

namespace Qualetro.Modules.Documentation.Infrastructure.Handlers;

public class GetPortalPreviewQueryHandler(
    DocumentationDbContext dbContext,
    ProjectsDbContext projectsDbContext) : IQueryHandler<GetPortalPreviewQuery, PortalPreviewDto>
{
    public async Task<PortalPreviewDto> Handle(GetPortalPreviewQuery request, CancellationToken cancellationToken)
    {
        var projectId = await projectsDbContext.RequireProjectIdAsync(request.ProjectPublicId, cancellationToken);

        // Only the Id is projected, since it is needed solely to scope the preview query.
        var documentation = await dbContext.Documentations
            .Where(d => d.PublicId == request.DocumentationPublicId && d.ProjectId == projectId && !d.IsDeleted)
            .Select(d => new { d.Id })
            .FirstOrDefaultAsync(cancellationToken);

        if (documentation is null)
        {
            throw new NotFoundException("Documentation not found.", "DOCUMENTATION_NOT_FOUND");
        }

        // Matching DocumentationId as well makes a preview id from other documentation report as
        // not found.
        var preview = await dbContext.PortalPreviews
            .AsNoTracking()
            .FirstOrDefaultAsync(
                p => p.PublicId == request.PreviewPublicId && p.DocumentationId == documentation.Id,
                cancellationToken);

        if (preview == null)
        {
            throw new NotFoundException("Portal preview not found.", "PORTAL_PREVIEW_NOT_FOUND");
        }

        return new PortalPreviewDto(
            preview.PublicId,
            preview.Status.ToString().ToLowerInvariant(),
            preview.Status == Qualetro.Modules.Documentation.Domain.Enums.PortalPreviewStatus.Ready ? preview.PreviewPath : null,
            preview.ExpiresAt,
            preview.PageCount,
            preview.ErrorMessage);
    }
}
