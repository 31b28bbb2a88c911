/*
 * Acknowledges one incident for an organization: it loads the incident with its events, lets the
 * incident record the acknowledgement and the modifying user, and then saves.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Monitoring.Application.Commands.AcknowledgeIncident;
using Qualetro.Modules.Monitoring.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Monitoring.Infrastructure.Handlers;

public class AcknowledgeIncidentCommandHandler : ICommandHandler<AcknowledgeIncidentCommand>
{
    private readonly MonitoringDbContext _dbContext;

    public AcknowledgeIncidentCommandHandler(MonitoringDbContext dbContext) => _dbContext = dbContext;

    public async Task Handle(AcknowledgeIncidentCommand request, CancellationToken cancellationToken)
    {
        // The organization filter is part of the lookup, so an incident that belongs to another
        // organization comes back null and raises the same not-found error as a missing one.
        var incident = await _dbContext.Incidents
            .Include(i => i.Events)
            .FirstOrDefaultAsync(i => i.PublicId == request.IncidentPublicId
                                      && i.OrganizationId == request.OrganizationId, cancellationToken);

        if (incident == null)
            throw new NotFoundException("Incident not found.", "INCIDENT_NOT_FOUND");

        incident.Acknowledge(request.UserId, request.Note);
        incident.SetModified(request.UserId);

        // The query above is tracked (no AsNoTracking), which is what lets this save pick up the
        // changes Acknowledge and SetModified made.
        await _dbContext.SaveChangesAsync(cancellationToken);
    }
}
