/*
 * Returns one organization's monitor's maintenance windows as DTOs, latest start first. It first
 * looks up the monitor by public id and organization, excluding soft-deleted ones, and throws a
 * not-found error if none matches. It then reads that monitor's non-deleted windows, both queries
 * without change tracking.
 */
using System.Text.Json;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Monitoring.Application.Queries.GetMonitorMaintenanceWindows;
using Qualetro.Modules.Monitoring.Contracts.Dtos;
using Qualetro.Modules.Monitoring.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Monitoring.Infrastructure.Handlers;

public class GetMonitorMaintenanceWindowsQueryHandler : IQueryHandler<GetMonitorMaintenanceWindowsQuery, List<MaintenanceWindowDto>>
{
    private readonly MonitoringDbContext _dbContext;

    public GetMonitorMaintenanceWindowsQueryHandler(MonitoringDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public async Task<List<MaintenanceWindowDto>> Handle(GetMonitorMaintenanceWindowsQuery request, CancellationToken cancellationToken)
    {
        // Filtering on OrganizationId too means a monitor from another organization gives the same
        // not-found error as a missing one.
        var monitor = await _dbContext.Monitors
            .AsNoTracking()
            .FirstOrDefaultAsync(m => m.PublicId == request.MonitorPublicId && m.OrganizationId == request.OrganizationId && !m.IsDeleted, cancellationToken);

        if (monitor is null)
        {
            throw new NotFoundException("Monitor not found.", "MONITOR_NOT_FOUND");
        }

        // Captured once so every window's active flag uses the same instant; with bounds
        // inclusive, a 10:00–11:00 window is active at both 10:00 and 11:00.
        var utcNow = DateTime.UtcNow;
        var windows = await _dbContext.MaintenanceWindows
            .AsNoTracking()
            .Where(w => w.MonitorId == monitor.Id && !w.IsDeleted)
            .OrderByDescending(w => w.StartsAt)
            .Select(w => new MaintenanceWindowDto(
                w.PublicId,
                JsonNamingPolicy.CamelCase.ConvertName(w.Scope.ToString()),
                monitor.PublicId,
                null,
                null,
                null,
                null,
                w.Title,
                w.StartsAt,
                w.EndsAt,
                w.StartsAt <= utcNow && utcNow <= w.EndsAt,
                w.CreatedAt,
                false,
                null,
                null))
            .ToListAsync(cancellationToken);

        return windows;
    }
}
