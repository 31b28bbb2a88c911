using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Documentation.Application.Queries.GetPortalContentOrgRead;
using Qualetro.Modules.Documentation.Application.Queries.GetPortalContentRead;
using Qualetro.Modules.Documentation.Domain.Enums;
using Qualetro.Modules.Documentation.Infrastructure.Data;
using Qualetro.Modules.Documentation.Infrastructure.Portal;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Documentation.Infrastructure.Handlers;

/// <summary>
/// Org-level public read of a portal's resolved content: scoped by
/// (webprojectid, docaccesskey, docid). No tenant filter — the public
/// gateway is anonymous (C18 §4c.1).
/// </summary>
public class GetPortalContentOrgReadQueryHandler(
    DocumentationDbContext dbContext,
    ProjectsDbContext projectsDbContext,
    IPortalContentProjector projector)
    : IQueryHandler<GetPortalContentOrgReadQuery, PortalContentReadDto?>
{
    public async Task<PortalContentReadDto?> Handle(GetPortalContentOrgReadQuery request, CancellationToken cancellationToken)
    {
        // An unknown project, documentation or version all give null, so callers cannot tell which
        // lookup failed.
        var projectId = await projectsDbContext.TryResolveProjectIdAsync(
            request.ProjectPublicId, cancellationToken);
        if (projectId is null) return null;

        // The documentation must belong to the resolved project, so a documentation id cannot be
        // read through another project's id.
        var documentation = await dbContext.Documentations
            .AsNoTracking()
            .FirstOrDefaultAsync(
                d => d.PublicId == request.DocumentationPublicId
                     && d.ProjectId == projectId.Value
                     && !d.IsDeleted,
                cancellationToken);
        if (documentation is null) return null;

        // Without a requested version id, the highest VersionNumber wins, so "latest" means latest
        // by number and not by status. Deleted pages and specs are filtered inside Include, and
        // split queries keep the two collections from multiplying each other's rows.
        var version = await dbContext.DocVersions
            .AsNoTracking()
            .AsSplitQuery()
            .Include(v => v.Pages.Where(p => !p.IsDeleted))
            .Include(v => v.SpecSnapshots.Where(s => !s.IsDeleted))
            .Where(v => v.DocumentationId == documentation.Id
                        && !v.IsDeleted
                        && (request.DocVersionPublicId == null
                            || v.PublicId == request.DocVersionPublicId))
            .OrderByDescending(v => v.VersionNumber)
            .FirstOrDefaultAsync(cancellationToken);
        if (version is null) return null;

        // Default resolution (§2.4): when a default deployment exists, this
        // version is the default only if it is the deployed one; otherwise a
        // Live version is treated as the default.
        var defaultDeployment = await dbContext.PortalDeployments
            .AsNoTracking()
            .Where(pd => pd.DocumentationId == documentation.Id && pd.IsDefault)
            .Select(pd => new { pd.DocVersionId })
            .FirstOrDefaultAsync(cancellationToken);
        // A default deployment pointing at another version makes even a Published version non-default;
        // Published decides only when no default deployment exists.
        var isDefaultVersion = defaultDeployment != null
            ? defaultDeployment.DocVersionId == version.Id
            : version.Status == DocVersionStatus.Published;

        // The entities are untracked, so the projector reads them without any changes being saved.
        return await projector.ProjectAsync(documentation, version, isDefaultVersion, cancellationToken);
    }
}
