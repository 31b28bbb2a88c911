using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Monitoring.Application.Commands.ResolveIncident;
using Qualetro.Modules.Monitoring.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Monitoring.Infrastructure.Handlers;

public class ResolveIncidentCommandHandler : ICommandHandler<ResolveIncidentCommand>
{
    private readonly MonitoringDbContext _dbContext;

    public ResolveIncidentCommandHandler(MonitoringDbContext dbContext) => _dbContext = dbContext;

    /// <summary>
    /// Manually resolves one incident of the caller's organization; an id from another
    /// organization reports not found. Events are loaded because resolving adds to them.
    /// </summary>
    public async Task Handle(ResolveIncidentCommand request, CancellationToken cancellationToken)
    {
        var incident = await _dbContext.Incidents
            .Include(i => i.Events)
            .FirstOrDefaultAsync(i => i.PublicId == request.IncidentPublicId
                                      && i.OrganizationId == request.OrganizationId, cancellationToken);

        if (incident == null)
            throw new NotFoundException("Incident not found.", "INCIDENT_NOT_FOUND");

        // Resolve runs before SetModified, so an already resolved incident throws and nothing is
        // stamped or saved.
        incident.Resolve(request.UserId, request.Note);
        incident.SetModified(request.UserId);

        await _dbContext.SaveChangesAsync(cancellationToken);
    }
}
