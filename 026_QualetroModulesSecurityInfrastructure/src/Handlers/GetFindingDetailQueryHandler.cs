using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Modules.Security.Application.Queries.GetFindingDetail;
using Qualetro.Modules.Security.Contracts.Dtos;
using Qualetro.Modules.Security.Infrastructure.Data;
using Qualetro.Modules.Security.Infrastructure.Services;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Security.Infrastructure.Handlers;

/// <summary>
/// One finding with its raw evidence JSON. The lookup is limited to the project resolved for the
/// request's organization.
/// </summary>
public sealed class GetFindingDetailQueryHandler(SecurityDbContext dbContext, ProjectsDbContext projectsDbContext, FindingDtoMapper mapper)
    : IQueryHandler<GetFindingDetailQuery, SecurityFindingDetailDto>
{
    public async Task<SecurityFindingDetailDto> Handle(GetFindingDetailQuery request, CancellationToken cancellationToken)
    {
        var projectId = await projectsDbContext.RequireProjectIdAsync(request.ProjectPublicId, request.OrganizationId, cancellationToken);
        // Matching on ProjectId as well as PublicId keeps a finding of another project from being
        // read through this project's id. Either miss is a NotFoundException.
        var finding = await dbContext.Findings.AsNoTracking()
            .FirstOrDefaultAsync(f => f.PublicId == request.FindingPublicId && f.ProjectId == projectId, cancellationToken)
            ?? throw new NotFoundException("SecurityFinding", request.FindingPublicId);
        return new SecurityFindingDetailDto(await mapper.ToDtoAsync(finding, cancellationToken), finding.EvidenceJson);
    }
}
