using Hangfire;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Modules.Security.Application.Commands.UpdateScanProfile;
using Qualetro.Modules.Security.Contracts.Dtos;
using Qualetro.Modules.Security.Infrastructure.Data;
using Qualetro.Modules.Security.Infrastructure.Jobs;
using Qualetro.Modules.Security.Infrastructure.Services;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Security.Infrastructure.Handlers;

/// <summary>
/// Updates a scan profile. An enabled profile with a cron schedule gets a recurring Hangfire job
/// that queues its runs; otherwise its recurring job is removed.
/// </summary>
public sealed class UpdateScanProfileCommandHandler(
    SecurityDbContext dbContext, ProjectsDbContext projectsDbContext, ApiDesignDbContext apiDesignDbContext,
    IRecurringJobManager recurringJobs)
    : ICommandHandler<UpdateScanProfileCommand, ScanProfileDto>
{
    public async Task<ScanProfileDto> Handle(UpdateScanProfileCommand request, CancellationToken cancellationToken)
    {
        var projectId = await projectsDbContext.RequireProjectIdAsync(request.ProjectPublicId, request.OrganizationId, cancellationToken);
        var profile = await dbContext.ScanProfiles
            .FirstOrDefaultAsync(p => p.PublicId == request.ScanProfilePublicId && p.ProjectId == projectId, cancellationToken)
            ?? throw new NotFoundException("ScanProfile", request.ScanProfilePublicId);

        await ScanProfileInput.ApplyAsync(profile, dbContext, projectsDbContext, apiDesignDbContext,
            request.Name, request.Description, request.EnvironmentPublicId, request.ApiSpecificationPublicId,
            request.ScannerSelection, request.PersonaAssignments, request.ExcludedEndpointPublicIds,
            request.MaxConcurrentRequests, request.RequestDelayMs, request.RequestTimeBudgetSeconds,
            request.EnableRateLimitProbe, request.MaxProbePayloadBytes, request.FuzzingIntensity, cancellationToken);
        var cron = string.IsNullOrWhiteSpace(request.ScheduleCron) ? null : request.ScheduleCron.Trim();
        profile.UpdateNotifications(request.NotifyOnCritical, request.NotifyOnHigh, request.IsEnabled, cron);
        profile.SetModified(request.ModifierUserId);

        var jobId = RecurringJobId(profile.PublicId);
        if (profile.IsEnabled && cron is not null)
        {
            try
            {
                recurringJobs.AddOrUpdate<ScanRunJob>(jobId, job => job.EnqueueScheduledAsync(profile.Id, CancellationToken.None), cron);
            }
            catch (ArgumentException ex)
            {
                throw ValidationException.ForProperty("ScheduleCron", ex.Message);
            }
        }
        else
        {
            recurringJobs.RemoveIfExists(jobId);
        }

        await dbContext.SaveChangesAsync(cancellationToken);
        return profile.ToDto();
    }

    public static string RecurringJobId(Guid profilePublicId) => $"security-scan-{profilePublicId}";
}
