using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Modules.Security.Application.Queries.GetScanRunById;
using Qualetro.Modules.Security.Contracts.Dtos;
using Qualetro.Modules.Security.Domain.Enums;
using Qualetro.Modules.Security.Infrastructure.Data;
using Qualetro.Modules.Security.Infrastructure.Services;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Security.Infrastructure.Handlers;

/// <summary>One run, with the open findings it last saw.</summary>
public sealed class GetScanRunByIdQueryHandler(SecurityDbContext dbContext, ProjectsDbContext projectsDbContext)
    : IQueryHandler<GetScanRunByIdQuery, ScanRunDto>
{
    public async Task<ScanRunDto> Handle(GetScanRunByIdQuery request, CancellationToken cancellationToken)
    {
        var projectId = await projectsDbContext.RequireProjectIdAsync(request.ProjectPublicId, request.OrganizationId, cancellationToken);
        var run = await dbContext.ScanRuns.AsNoTracking()
            .FirstOrDefaultAsync(r => r.PublicId == request.ScanRunPublicId && r.ProjectId == projectId, cancellationToken)
            ?? throw new NotFoundException("ScanRun", request.ScanRunPublicId);
        // Counts only Open and InProgress findings whose ScanRunId is this run, and does it in the
        // database so no findings are loaded. The run already belongs to the project, so the
        // project is not checked again.
        var open = await dbContext.Findings.CountAsync(f => f.ScanRunId == run.Id
            && (f.Status == FindingStatus.Open || f.Status == FindingStatus.InProgress), cancellationToken);
        return run.ToDto(open);
    }
}
