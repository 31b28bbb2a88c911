using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Modules.Security.Application.Queries.GetScanProfiles;
using Qualetro.Modules.Security.Contracts.Dtos;
using Qualetro.Modules.Security.Infrastructure.Data;
using Qualetro.Modules.Security.Infrastructure.Services;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Security.Infrastructure.Handlers;

/// <summary>Lists the project's scan profiles by name.</summary>
public sealed class GetScanProfilesQueryHandler(SecurityDbContext dbContext, ProjectsDbContext projectsDbContext)
    : IQueryHandler<GetScanProfilesQuery, IReadOnlyList<ScanProfileDto>>
{
    public async Task<IReadOnlyList<ScanProfileDto>> Handle(GetScanProfilesQuery request, CancellationToken cancellationToken)
    {
        var projectId = await projectsDbContext.RequireProjectIdAsync(request.ProjectPublicId, request.OrganizationId, cancellationToken);
        // Every profile of the project, unpaged and ordered by name. An empty project gives an
        // empty list, not an error.
        var profiles = await dbContext.ScanProfiles.AsNoTracking()
            .Where(p => p.ProjectId == projectId).OrderBy(p => p.Name)
            .ToListAsync(cancellationToken);
        // Mapped in memory after loading, so ToDto never has to translate to SQL.
        return profiles.Select(p => p.ToDto()).ToList();
    }
}
