using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Monitoring.Application.Commands.ToggleMonitor;
using Qualetro.Modules.Monitoring.Contracts.Dtos;
using Qualetro.Modules.Monitoring.Infrastructure.Data;
using Qualetro.Modules.Monitoring.Infrastructure.Services;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Monitoring.Infrastructure.Handlers;

/// <summary>
/// Switches a monitor on or off: enabling schedules its checks, disabling removes the schedule.
/// </summary>
public class ToggleMonitorCommandHandler : ICommandHandler<ToggleMonitorCommand, MonitorDto>
{
    private readonly MonitoringDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;
    private readonly IMonitorScheduleService _scheduleService;

    public ToggleMonitorCommandHandler(
        MonitoringDbContext dbContext,
        ProjectsDbContext projectsDbContext,
        IMonitorScheduleService scheduleService)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
        _scheduleService = scheduleService;
    }

    public async Task<MonitorDto> Handle(ToggleMonitorCommand request, CancellationToken cancellationToken)
    {
        // The monitor is tracked, so Enable or Disable and the modified stamp are saved below.
        var monitor = await _dbContext.Monitors
            .FirstOrDefaultAsync(m => m.PublicId == request.MonitorPublicId
                && m.OrganizationId == request.OrganizationId
                && !m.IsDeleted, cancellationToken);

        if (monitor == null)
            throw new NotFoundException("Monitor not found.", "MONITOR_NOT_FOUND");

        // Sending the current state still calls Enable or Disable, stamps and saves the monitor,
        // and registers or unregisters its schedule again.
        if (request.IsEnabled)
            monitor.Enable();
        else
            monitor.Disable();
        monitor.SetModified(request.ModifierUserId);

        await _dbContext.SaveChangesAsync(cancellationToken);

        // The schedule services work in their own scope and save the job id there, so they run
        // after this save.
        if (monitor.IsEnabled)
            await _scheduleService.RegisterMonitorAsync(monitor.Id, cancellationToken);
        else
            await _scheduleService.UnregisterMonitorAsync(monitor.Id, cancellationToken);

        // If the schedule call above throws, the new enabled state is already saved.
        Guid? environmentPublicId = null;
        if (monitor.EnvironmentId.HasValue)
        {
            // The environment lives in the Projects context. The cast to Guid? makes a missing row
            // give null rather than Guid.Empty.
            environmentPublicId = await _projectsDbContext.Environments
                .AsNoTracking()
                .Where(e => e.Id == monitor.EnvironmentId.Value)
                .Select(e => (Guid?)e.PublicId)
                .FirstOrDefaultAsync(cancellationToken);
        }

        return monitor.ToDto(environmentPublicId);
    }
}
