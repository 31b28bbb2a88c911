using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Modules.Security.Application.Commands.CancelScanRun;
using Qualetro.Modules.Security.Contracts.Dtos;
using Qualetro.Modules.Security.Domain.Enums;
using Qualetro.Modules.Security.Infrastructure.Data;
using Qualetro.Modules.Security.Infrastructure.Services;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Security.Infrastructure.Handlers;

/// <summary>
/// Cancels a queued run at once; a running run is marked and stops before its next scanner.
/// A finished run cannot be cancelled.
/// </summary>
public sealed class CancelScanRunCommandHandler(SecurityDbContext dbContext, ProjectsDbContext projectsDbContext)
    : ICommandHandler<CancelScanRunCommand, ScanRunDto>
{
    public async Task<ScanRunDto> Handle(CancelScanRunCommand request, CancellationToken cancellationToken)
    {
        var projectId = await projectsDbContext.RequireProjectIdAsync(request.ProjectPublicId, request.OrganizationId, cancellationToken);
        var run = await dbContext.ScanRuns
            .FirstOrDefaultAsync(r => r.PublicId == request.ScanRunPublicId && r.ProjectId == projectId, cancellationToken)
            ?? throw new NotFoundException("ScanRun", request.ScanRunPublicId);
        // The executor may save the run meanwhile (it starts, or moves to the next scanner): the
        // run is read again and the request made on the fresh row.
        for (var attempt = 1; ; attempt++)
        {
            if (!run.IsActive)
                throw new ConflictException($"The scan run is already {run.Status}.");
            run.RequestCancel();
            run.SetModified(request.CancelledByUserId);
            try
            {
                await dbContext.SaveChangesAsync(cancellationToken);
                var open = await dbContext.Findings.CountAsync(f => f.ScanRunId == run.Id
                    && (f.Status == FindingStatus.Open || f.Status == FindingStatus.InProgress), cancellationToken);
                return run.ToDto(open);
            }
            catch (DbUpdateConcurrencyException) when (attempt < 5)
            {
                await dbContext.Entry(run).ReloadAsync(cancellationToken);
            }
        }
    }
}
