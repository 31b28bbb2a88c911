/*
 * Deletes a monitor and resolves its open incidents. It loads the monitor by public id and
 * confirms through the Projects database that the monitor's project belongs to the requesting
 * organization. It then unregisters the monitor from scheduling, reloads it, resolves each
 * incident not yet Resolved with the deleter's id and calls the monitor's Delete. The incident
 * changes and the monitor change are written by one SaveChangesAsync call at the end.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Monitoring.Application.Commands.DeleteMonitor;
using Qualetro.Modules.Monitoring.Domain.Entities;
using Qualetro.Modules.Monitoring.Domain.Enums;
using Qualetro.Modules.Monitoring.Infrastructure.Data;
using Qualetro.Modules.Monitoring.Infrastructure.Services;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;
using System.Linq;

namespace Qualetro.Modules.Monitoring.Infrastructure.Handlers;

public class DeleteMonitorCommandHandler : ICommandHandler<DeleteMonitorCommand>
{
    private readonly MonitoringDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;
    private readonly IMonitorScheduleService _scheduleService;

    public DeleteMonitorCommandHandler(
        MonitoringDbContext dbContext,
        ProjectsDbContext projectsDbContext,
        IMonitorScheduleService scheduleService)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
        _scheduleService = scheduleService;
    }

    public async Task Handle(DeleteMonitorCommand request, CancellationToken cancellationToken)
    {
        var monitor = await _dbContext.Monitors
            .FirstOrDefaultAsync(m => m.PublicId == request.MonitorPublicId && !m.IsDeleted, cancellationToken);

        if (monitor == null)
            throw new NotFoundException("Monitor not found.", "MONITOR_NOT_FOUND");

        // The organization check runs on a separate context and throws the same not-found error as
        // a missing monitor, so a monitor in another organization's project looks the same as one
        // that does not exist.
        var projectExists = await _projectsDbContext.Projects
            .AsNoTracking()
            .AnyAsync(p => p.Id == monitor.ProjectId && p.OrganizationId == request.OrganizationId, cancellationToken);

        if (!projectExists)
            throw new NotFoundException("Monitor not found.", "MONITOR_NOT_FOUND");

        await _scheduleService.UnregisterMonitorAsync(monitor.Id, cancellationToken);

        // ReloadAsync overwrites the tracked monitor with its current database values, so the
        // Delete below starts from the state left after unregistering.
        await _dbContext.Entry(monitor).ReloadAsync(cancellationToken);

        // Each incident is loaded together with its Events before Resolve runs on it.
        var openIncidents = await _dbContext.Incidents
            .Include(i => i.Events)
            .Where(i => i.MonitorId == monitor.Id && i.Status != IncidentStatus.Resolved)
            .ToListAsync(cancellationToken);

        foreach (var incident in openIncidents)
        {
            incident.Resolve(request.DeleterUserId, "Monitor deleted");
        }

        monitor.Delete(request.DeleterUserId);
        await _dbContext.SaveChangesAsync(cancellationToken);
    }
}
