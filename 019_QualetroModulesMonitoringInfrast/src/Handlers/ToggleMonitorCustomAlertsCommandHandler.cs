using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Monitoring.Application.Commands.ToggleMonitorCustomAlerts;
using Qualetro.Modules.Monitoring.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Monitoring.Infrastructure.Handlers;

/// <summary>
/// Sets a monitor's UseCustomAlerts flag; the monitor's own alert rows are left as they are.
/// </summary>
public class ToggleMonitorCustomAlertsCommandHandler : ICommandHandler<ToggleMonitorCustomAlertsCommand>
{
    private readonly MonitoringDbContext _dbContext;

    public ToggleMonitorCustomAlertsCommandHandler(MonitoringDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public async Task Handle(ToggleMonitorCustomAlertsCommand request, CancellationToken cancellationToken)
    {
        // The monitor is tracked so the flag change is saved. A monitor of another organization,
        // or a soft-deleted one, reports not found.
        var monitor = await _dbContext.Monitors
            .FirstOrDefaultAsync(m => m.PublicId == request.MonitorPublicId
                && m.OrganizationId == request.OrganizationId
                && !m.IsDeleted, cancellationToken);

        if (monitor == null)
            throw new NotFoundException("Monitor not found.", "MONITOR_NOT_FOUND");

        // Already in the requested state: nothing is stamped or saved.
        if (monitor.UseCustomAlerts == request.UseCustomAlerts)
            return;

        // Only the flag changes. Existing alert rows stay, and while the flag is off
        // CreateMonitorAlertCommandHandler refuses new ones.
        if (request.UseCustomAlerts)
            monitor.EnableCustomAlerts();
        else
            monitor.DisableCustomAlerts();
        monitor.SetModified(request.ModifierUserId);

        await _dbContext.SaveChangesAsync(cancellationToken);
    }
}
