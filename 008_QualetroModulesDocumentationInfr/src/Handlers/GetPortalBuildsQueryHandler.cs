/*
 * Lists the portal builds of one documentation set, newest first. The project's internal id is
 * resolved from its public id first, because the documentation lookup filters on it. The
 * documentation is then checked to belong to that project and not be soft-deleted, and its builds
 * are projected into DTOs.
 */
using Qualetro.Modules.Documentation.Application.Queries.GetPortalBuilds;
using Qualetro.Modules.Documentation.Infrastructure.Data;
using Qualetro.Modules.Documentation.Domain.Entities;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Microsoft.EntityFrameworkCore;

namespace Qualetro.Modules.Documentation.Infrastructure.Handlers;

public class GetPortalBuildsQueryHandler(
    DocumentationDbContext dbContext,
    ProjectsDbContext projectsDbContext)
    : IQueryHandler<GetPortalBuildsQuery, IReadOnlyList<PortalBuildDto>>
{
    public async Task<IReadOnlyList<PortalBuildDto>> Handle(
        GetPortalBuildsQuery request,
        CancellationToken cancellationToken)
    {
        var projectId = await projectsDbContext.RequireProjectIdAsync(request.ProjectPublicId, cancellationToken);

        // Only the id is selected, since it is needed solely to filter the builds.
        var documentation = await dbContext.Documentations
            .Where(d => d.PublicId == request.DocumentationPublicId
                && d.ProjectId == projectId
                && !d.IsDeleted)
            .Select(d => new { d.Id })
            .FirstOrDefaultAsync(cancellationToken);

        // A documentation set that is missing, deleted or under another project raises the same
        // not-found error, never an empty list.
        if (documentation is null)
            throw new Shared.Exceptions.NotFoundException("Documentation not found.", "DOCUMENTATION_NOT_FOUND");

        var builds = await dbContext.PortalBuilds
            .AsNoTracking()
            .Where(b => b.DocumentationId == documentation.Id)
            .OrderByDescending(b => b.CreatedAt)
            .Include(b => b.DocVersion)
            .Select(b => new PortalBuildDto(
                b.PublicId,
                b.DocVersion.PublicId,
                b.DocVersion.VersionNumber,
                b.Status.ToString().ToLowerInvariant(),
                b.ErrorMessage,
                b.PageCount,
                b.FileSizeBytes,
                b.DurationMs,
                b.BlobStoragePath,
                b.CreatedAt))
            .ToListAsync(cancellationToken);

        return builds;
    }
}
