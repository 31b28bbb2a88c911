using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Modules.Security.Application.Queries.GetScanProfileById;
using Qualetro.Modules.Security.Contracts.Dtos;
using Qualetro.Modules.Security.Infrastructure.Data;
using Qualetro.Modules.Security.Infrastructure.Services;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Security.Infrastructure.Handlers;

/// <summary>
/// One scan profile found by public id. A missing profile, or one in another project, is NotFound.
/// </summary>
public sealed class GetScanProfileByIdQueryHandler(SecurityDbContext dbContext, ProjectsDbContext projectsDbContext)
    : IQueryHandler<GetScanProfileByIdQuery, ScanProfileDto>
{
    public async Task<ScanProfileDto> Handle(GetScanProfileByIdQuery request, CancellationToken cancellationToken)
    {
        var projectId = await projectsDbContext.RequireProjectIdAsync(request.ProjectPublicId, request.OrganizationId, cancellationToken);
        // Read without tracking because nothing is saved.
        var profile = await dbContext.ScanProfiles.AsNoTracking()
            .FirstOrDefaultAsync(p => p.PublicId == request.ScanProfilePublicId && p.ProjectId == projectId, cancellationToken)
            ?? throw new NotFoundException("ScanProfile", request.ScanProfilePublicId);
        return profile.ToDto();
    }
}
