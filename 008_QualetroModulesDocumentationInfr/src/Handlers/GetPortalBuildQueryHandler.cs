/*
 * Returns the details of one portal build, found by public ids and checked against its project and
 * documentation. The project public id is turned into an internal id first, then the documentation
 * is matched to that project, and only then is the build looked up inside that documentation. A
 * missing documentation or build each raises a not-found error with its own code.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Documentation.Application.Queries.GetPortalBuild;
using Qualetro.Modules.Documentation.Infrastructure.Data;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Documentation.Infrastructure.Handlers;

public class GetPortalBuildQueryHandler : IQueryHandler<GetPortalBuildQuery, PortalBuildDetailDto>
{
    private readonly DocumentationDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;

    public GetPortalBuildQueryHandler(
        DocumentationDbContext dbContext,
        ProjectsDbContext projectsDbContext)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
    }

    public async Task<PortalBuildDetailDto> Handle(GetPortalBuildQuery request, CancellationToken cancellationToken)
    {
        var projectId = await _projectsDbContext.RequireProjectIdAsync(request.ProjectPublicId, cancellationToken);

        // Only the internal Id is selected because it is all the build query needs; deleted
        // documentation counts as not found.
        var documentation = await _dbContext.Documentations
            .Where(d => d.PublicId == request.DocumentationPublicId && d.ProjectId == projectId && !d.IsDeleted)
            .Select(d => new { d.Id })
            .FirstOrDefaultAsync(cancellationToken);

        if (documentation is null)
            throw new NotFoundException("Documentation not found.", "DOCUMENTATION_NOT_FOUND");

        // Filtering by DocumentationId keeps a build id from a different documentation from
        // matching; Include loads DocVersion, whose fields the result reads.
        var build = await _dbContext.PortalBuilds
            .AsNoTracking()
            .Where(b => b.PublicId == request.BuildPublicId && b.DocumentationId == documentation.Id)
            .Include(b => b.DocVersion)
            .FirstOrDefaultAsync(cancellationToken);

        if (build is null)
            throw new NotFoundException("Portal build not found.", "PORTAL_BUILD_NOT_FOUND");

        return new PortalBuildDetailDto(
            build.PublicId,
            build.DocVersion.PublicId,
            build.DocVersion.VersionNumber,
            build.Status.ToString().ToLowerInvariant(),
            build.ErrorMessage,
            build.BuildLog,
            build.PageCount,
            build.FileSizeBytes,
            build.DurationMs,
            build.BlobStoragePath,
            build.CreatedAt);
    }
}
