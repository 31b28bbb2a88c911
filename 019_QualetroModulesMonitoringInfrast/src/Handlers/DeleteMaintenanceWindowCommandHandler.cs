/*
 * Deletes a maintenance window for an organization. It looks the window up by public id within
 * that organization and raises a not-found error when none matches. Otherwise it calls the
 * window's Delete with the requesting user's id and saves the change.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Monitoring.Application.Commands.DeleteMaintenanceWindow;
using Qualetro.Modules.Monitoring.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Monitoring.Infrastructure.Handlers;

public class DeleteMaintenanceWindowCommandHandler : ICommandHandler<DeleteMaintenanceWindowCommand>
{
    private readonly MonitoringDbContext _dbContext;

    public DeleteMaintenanceWindowCommandHandler(MonitoringDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public async Task Handle(DeleteMaintenanceWindowCommand request, CancellationToken cancellationToken)
    {
        // Windows already flagged IsDeleted are excluded, so a second delete of the same window
        // gets the not-found error.
        var window = await _dbContext.MaintenanceWindows
            .FirstOrDefaultAsync(w => w.PublicId == request.WindowPublicId && w.OrganizationId == request.OrganizationId && !w.IsDeleted, cancellationToken);

        if (window == null)
        {
            throw new NotFoundException("Maintenance window not found.", "MAINTENANCE_WINDOW_NOT_FOUND");
        }

        window.Delete(request.UserId);

        await _dbContext.SaveChangesAsync(cancellationToken);
    }
}
