using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Monitoring.Application.Commands.TriggerMonitorCheck;
using Qualetro.Modules.Monitoring.Contracts.Dtos;
using Qualetro.Modules.Monitoring.Infrastructure.Data;
using Qualetro.Modules.Monitoring.Infrastructure.Services;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Monitoring.Infrastructure.Handlers;

/// <summary>
/// Runs one check of a monitor right away, through the same path as a scheduled check (the check
/// is stored and feeds incidents and alerts), and returns it.
/// </summary>
public class TriggerMonitorCheckCommandHandler : ICommandHandler<TriggerMonitorCheckCommand, MonitorCheckDto>
{
    private readonly MonitoringDbContext _dbContext;
    private readonly ICheckExecutionService _checkExecutionService;

    public TriggerMonitorCheckCommandHandler(
        MonitoringDbContext dbContext,
        ICheckExecutionService checkExecutionService)
    {
        _dbContext = dbContext;
        _checkExecutionService = checkExecutionService;
    }

    public async Task<MonitorCheckDto> Handle(TriggerMonitorCheckCommand request, CancellationToken cancellationToken)
    {
        var monitor = await _dbContext.Monitors
            .AsNoTracking()
            .Where(m => m.PublicId == request.MonitorPublicId && m.OrganizationId == request.OrganizationId && !m.IsDeleted)
            .Select(m => new { m.Id, m.IsEnabled })
            .FirstOrDefaultAsync(cancellationToken);

        if (monitor == null)
            throw new NotFoundException("Monitor not found.", "MONITOR_NOT_FOUND");

        // The check service skips disabled monitors, so that case is reported instead of running.
        if (!monitor.IsEnabled)
            throw new ValidationException("Monitor is disabled; enable it before triggering a check.", "MONITOR_DISABLED");

        var check = await _checkExecutionService.ExecuteCheckAsync(monitor.Id, cancellationToken)
            ?? throw new NotFoundException("Monitor not found.", "MONITOR_NOT_FOUND");

        return check.ToCheckDto();
    }
}
