/*
 * Returns the stored search index of one documentation version by resolving scope in three steps:
 * the project public id to an internal project id, then the documentation inside that project and
 * organization, then the version inside that documentation. Each query skips soft-deleted rows,
 * reads without tracking and selects only the column the next step needs. A missing documentation
 * or version ends the call with a NotFoundException carrying its own error code.
 */
using Qualetro.Modules.Documentation.Application.Queries.GetSearchIndex;
using Qualetro.Modules.Documentation.Infrastructure.Data;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;
using Microsoft.EntityFrameworkCore;

namespace Qualetro.Modules.Documentation.Infrastructure.Handlers;

public class GetSearchIndexQueryHandler : IQueryHandler<GetSearchIndexQuery, SearchIndexResponse>
{
    private readonly DocumentationDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;

    public GetSearchIndexQueryHandler(DocumentationDbContext dbContext, ProjectsDbContext projectsDbContext)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
    }

    public async Task<SearchIndexResponse> Handle(GetSearchIndexQuery request, CancellationToken cancellationToken)
    {
        var projectId = await _projectsDbContext.RequireProjectIdAsync(request.ProjectPublicId, cancellationToken);

        // Matching on project and organization as well as public id means documentation from
        // another scope is reported as not found.
        var documentation = await _dbContext.Documentations
            .AsNoTracking()
            .Where(d => d.PublicId == request.DocumentationPublicId
                        && d.ProjectId == projectId
                        && d.OrganizationId == request.OrganizationId
                        && !d.IsDeleted)
            .Select(d => new { d.Id })
            .FirstOrDefaultAsync(cancellationToken);

        if (documentation is null)
        {
            throw new NotFoundException("Documentation not found.", "DOCUMENTATION_NOT_FOUND");
        }

        // The version is matched by the internal documentation id found above, so a version
        // belonging to different documentation is reported as not found.
        var version = await _dbContext.DocVersions
            .AsNoTracking()
            .Where(v => v.PublicId == request.VersionPublicId
                        && v.DocumentationId == documentation.Id
                        && !v.IsDeleted)
            .Select(v => new { v.SearchIndex })
            .FirstOrDefaultAsync(cancellationToken);

        if (version is null)
        {
            throw new NotFoundException("Version not found.", "VERSION_NOT_FOUND");
        }

        return new SearchIndexResponse(version.SearchIndex);
    }
}
