/*
 * Creates a maintenance window for one monitor and returns it as a DTO. The monitor is looked up
 * by public id within the caller's organization, skipping deleted ones, so a monitor from another
 * organization yields not found. The window is then built, stamped with its creator, saved, and
 * mapped to a DTO.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Monitoring.Application.Commands.CreateMonitorMaintenanceWindow;
using Qualetro.Modules.Monitoring.Contracts.Dtos;
using Qualetro.Modules.Monitoring.Domain.Entities;
using Qualetro.Modules.Monitoring.Infrastructure.Services;
using Qualetro.Modules.Monitoring.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Monitoring.Infrastructure.Handlers;

public class CreateMonitorMaintenanceWindowCommandHandler(MonitoringDbContext dbContext)
    : ICommandHandler<CreateMonitorMaintenanceWindowCommand, MaintenanceWindowDto>
{
    public async Task<MaintenanceWindowDto> Handle(CreateMonitorMaintenanceWindowCommand request, CancellationToken cancellationToken)
    {
        // Monitor id is resolved upfront
        // via (OrganizationId, MonitorPublicId).
        var monitor = await dbContext.Monitors.AsNoTracking()
            .FirstOrDefaultAsync(m => m.PublicId == request.MonitorPublicId && m.OrganizationId == request.OrganizationId && !m.IsDeleted, cancellationToken)
            ?? throw new NotFoundException("Monitor not found.", "MONITOR_NOT_FOUND");

        // The window stores the monitor's internal id, while the returned DTO carries its public
        // id.
        var window = MaintenanceWindow.Create(
            request.OrganizationId,
            monitor.Id,
            request.Title,
            request.StartsAt,
            request.EndsAt);
        window.SetCreated(request.UserId);
        dbContext.MaintenanceWindows.Add(window);
        await dbContext.SaveChangesAsync(cancellationToken);

        // IsActive is evaluated against this single UTC instant, with
        // CronHelper.IsWithinOccurrence passed in as the occurrence check.
        var now = DateTime.UtcNow;
        // The target kind is fixed to "monitor", and the remaining target fields are left null.
        return new MaintenanceWindowDto(
            window.PublicId, "monitor",
            monitor.PublicId, null, null, null, null,
            window.Title, window.StartsAt, window.EndsAt, window.IsActive(now, CronHelper.IsWithinOccurrence), window.CreatedAt,
            false, null, null);
    }
}
