/*
 * Hard-removes one alert from a monitor. It first checks that the monitor exists, belongs to the
 * requesting organization and is not flagged deleted. It then finds the alert by public id under
 * that monitor and removes it through EF Core.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Monitoring.Application.Commands.DeleteMonitorAlert;
using Qualetro.Modules.Monitoring.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Monitoring.Infrastructure.Handlers;

public class DeleteMonitorAlertCommandHandler : ICommandHandler<DeleteMonitorAlertCommand>
{
    private readonly MonitoringDbContext _dbContext;

    public DeleteMonitorAlertCommandHandler(MonitoringDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public async Task Handle(DeleteMonitorAlertCommand request, CancellationToken cancellationToken)
    {
        // Only the monitor's Id is projected, without tracking, because it is needed only as the
        // key for the alert lookup.
        var monitor = await _dbContext.Monitors
            .AsNoTracking()
            .Where(m => m.PublicId == request.MonitorPublicId && m.OrganizationId == request.OrganizationId && !m.IsDeleted)
            .Select(m => new
            {
                m.Id
            })
            .FirstOrDefaultAsync(cancellationToken);

        if (monitor == null)
            throw new NotFoundException("Monitor not found.", "MONITOR_NOT_FOUND");

        // Organization ownership is enforced through MonitorId, so an alert id that belongs to
        // another monitor is reported as not found.
        var alert = await _dbContext.MonitorAlerts
            .FirstOrDefaultAsync(a => a.PublicId == request.AlertPublicId && a.MonitorId == monitor.Id, cancellationToken);

        if (alert == null)
            throw new NotFoundException("Alert not found.", "ALERT_NOT_FOUND");

        _dbContext.MonitorAlerts.Remove(alert);
        await _dbContext.SaveChangesAsync(cancellationToken);
    }
}
