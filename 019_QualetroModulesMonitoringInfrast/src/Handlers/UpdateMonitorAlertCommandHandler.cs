/*
 * Updates an alert's condition, cooldown and enabled flag, then returns it as a DTO. It first
 * finds the organization's non-deleted monitor by public id, then loads the alert by public id
 * limited to that monitor's internal id, so an alert is reachable only through its owning monitor.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Monitoring.Application.Commands.UpdateMonitorAlert;
using Qualetro.Modules.Monitoring.Contracts.Dtos;
using Qualetro.Modules.Monitoring.Domain.Entities;
using Qualetro.Modules.Monitoring.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Monitoring.Infrastructure.Handlers;

public class UpdateMonitorAlertCommandHandler : ICommandHandler<UpdateMonitorAlertCommand, MonitorAlertDto>
{
    private readonly MonitoringDbContext _dbContext;

    public UpdateMonitorAlertCommandHandler(MonitoringDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public async Task<MonitorAlertDto> Handle(UpdateMonitorAlertCommand request, CancellationToken cancellationToken)
    {
        // Read-only projection: only the internal id for scoping and the public id for the DTO are
        // needed.
        var monitor = await _dbContext.Monitors
            .AsNoTracking()
            .Where(m => m.PublicId == request.MonitorPublicId && m.OrganizationId == request.OrganizationId && !m.IsDeleted)
            .Select(m => new { m.Id, m.PublicId })
            .FirstOrDefaultAsync(cancellationToken);

        if (monitor == null)
        {
            throw new NotFoundException("Monitor not found.", "MONITOR_NOT_FOUND");
        }

        // Tracked query, so changes from Update and SetModified are written by SaveChangesAsync.
        var entity = await _dbContext.MonitorAlerts
            .FirstOrDefaultAsync(a => a.PublicId == request.AlertPublicId && a.MonitorId == monitor.Id, cancellationToken);

        // An alert id belonging to another monitor also lands here.
        if (entity == null)
        {
            throw new NotFoundException("Alert not found.", "ALERT_NOT_FOUND");
        }

        entity.Update(
            request.ConditionJson,
            request.CooldownMinutes,
            request.IsEnabled);

        entity.SetModified(request.ModifierUserId);

        await _dbContext.SaveChangesAsync(cancellationToken);
        // Built from the in-memory entity after saving.
        return entity.ToDto(monitor.PublicId);
    }
}
