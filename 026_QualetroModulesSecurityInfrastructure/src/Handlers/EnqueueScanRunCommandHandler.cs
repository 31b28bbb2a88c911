using Hangfire;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Modules.Security.Application.Commands.EnqueueScanRun;
using Qualetro.Modules.Security.Contracts.Dtos;
using Qualetro.Modules.Security.Domain.Entities;
using Qualetro.Modules.Security.Domain.Enums;
using Qualetro.Modules.Security.Infrastructure.Data;
using Qualetro.Modules.Security.Infrastructure.Jobs;
using Qualetro.Modules.Security.Infrastructure.Services;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Security.Infrastructure.Handlers;

/// <summary>
/// Queues a manual run of a profile and hands it to the background job. A profile runs once at
/// a time: a queued or running run refuses another.
/// </summary>
public sealed class EnqueueScanRunCommandHandler(
    SecurityDbContext dbContext, ProjectsDbContext projectsDbContext, IBackgroundJobClient backgroundJobs)
    : ICommandHandler<EnqueueScanRunCommand, ScanRunDto>
{
    public async Task<ScanRunDto> Handle(EnqueueScanRunCommand request, CancellationToken cancellationToken)
    {
        var projectId = await projectsDbContext.RequireProjectIdAsync(request.ProjectPublicId, request.OrganizationId, cancellationToken);
        var profile = await dbContext.ScanProfiles
            .FirstOrDefaultAsync(p => p.PublicId == request.ScanProfilePublicId && p.ProjectId == projectId, cancellationToken)
            ?? throw new NotFoundException("ScanProfile", request.ScanProfilePublicId);
        // Runs of any trigger count, so a scheduled run that is queued or running also blocks a
        // manual one.
        if (await dbContext.ScanRuns.AnyAsync(r => r.ScanProfileId == profile.Id
                && (r.Status == ScanStatus.Queued || r.Status == ScanStatus.Running), cancellationToken))
            throw new ConflictException("This profile already has a scan queued or running.");

        var run = ScanRun.Queue(profile, ScanTrigger.Manual, request.TriggeredByUserId);
        dbContext.ScanRuns.Add(run);
        // Saved before enqueueing so the job can find the run row and is given its database Id.
        await dbContext.SaveChangesAsync(cancellationToken);
        // The request's token is not passed on, because the job outlives the request.
        backgroundJobs.Enqueue<ScanRunJob>(job => job.ExecuteAsync(run.Id, CancellationToken.None));
        // A new run has no findings yet, so its open count is 0.
        return run.ToDto(0);
    }
}
