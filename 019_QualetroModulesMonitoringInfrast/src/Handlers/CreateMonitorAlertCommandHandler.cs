using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Monitoring.Application.Commands.CreateMonitorAlert;
using Qualetro.Modules.Monitoring.Contracts.Dtos;
using Qualetro.Modules.Monitoring.Domain.Entities;
using Qualetro.Modules.Monitoring.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Monitoring.Infrastructure.Handlers;

/// <summary>
/// Adds one alert rule to a monitor of the caller's organization. The monitor must use custom
/// alerts, and it holds at most one rule per alert type.
/// </summary>
public class CreateMonitorAlertCommandHandler : ICommandHandler<CreateMonitorAlertCommand, MonitorAlertDto>
{
    private readonly MonitoringDbContext _dbContext;

    public CreateMonitorAlertCommandHandler(MonitoringDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public async Task<MonitorAlertDto> Handle(CreateMonitorAlertCommand request, CancellationToken cancellationToken)
    {
        var monitor = await _dbContext.Monitors
            .AsNoTracking()
            .Where(m => m.PublicId == request.MonitorPublicId && m.OrganizationId == request.OrganizationId && !m.IsDeleted)
            .Select(m => new { m.Id, m.PublicId, m.UseCustomAlerts })
            .FirstOrDefaultAsync(cancellationToken);

        if (monitor == null)
            throw new NotFoundException("Monitor not found.", "MONITOR_NOT_FOUND");

        if (!monitor.UseCustomAlerts)
            throw new ValidationException(
                "Custom alerts are off for this monitor; switch them on before adding its own alert rules.",
                "CUSTOM_ALERTS_DISABLED");

        // The type and the condition shape are checked before anything is read or written.
        var alertType = AlertConditionValidator.ParseAndValidate(request.AlertType, request.ConditionJson);

        // (MonitorId, AlertType) is unique, so a second rule of the same type is refused here
        // rather than by the database.
        var exists = await _dbContext.MonitorAlerts
            .AnyAsync(a => a.MonitorId == monitor.Id && a.AlertType == alertType, cancellationToken);
        if (exists)
            throw new ConflictException("This monitor already has an alert of this type.", "ALERT_TYPE_DUPLICATE");

        var alert = MonitorAlert.Create(
            request.OrganizationId,
            monitor.Id,
            alertType,
            request.ConditionJson,
            request.CooldownMinutes);
        alert.SetCreated(request.CreatorUserId);

        _dbContext.MonitorAlerts.Add(alert);
        await _dbContext.SaveChangesAsync(cancellationToken);

        return alert.ToDto(monitor.PublicId);
    }
}
