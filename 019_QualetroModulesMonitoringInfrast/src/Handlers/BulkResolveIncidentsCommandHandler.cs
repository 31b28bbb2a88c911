using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Monitoring.Application.Commands.BulkResolveIncidents;
using Qualetro.Modules.Monitoring.Contracts.Dtos;
using Qualetro.Modules.Monitoring.Infrastructure.Data;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Monitoring.Infrastructure.Handlers;

public class BulkResolveIncidentsCommandHandler : ICommandHandler<BulkResolveIncidentsCommand, BulkIncidentResultDto>
{
    private readonly MonitoringDbContext _dbContext;

    public BulkResolveIncidentsCommandHandler(MonitoringDbContext dbContext) => _dbContext = dbContext;

    /// <summary>
    /// Resolves every listed incident it can and reports each failure as "id: message" instead of
    /// failing the whole batch.
    /// </summary>
    public async Task<BulkIncidentResultDto> Handle(BulkResolveIncidentsCommand request, CancellationToken cancellationToken)
    {
        // Ids from other organizations are filtered out here and are later reported as not found.
        var incidents = await _dbContext.Incidents
            .Include(i => i.Events)
            .Where(i => request.IncidentIds.Contains(i.PublicId) && i.OrganizationId == request.OrganizationId)
            .ToListAsync(cancellationToken);

        var succeeded = 0;
        var errors = new List<string>();

        foreach (var incident in incidents)
        {
            try
            {
                incident.Resolve(request.UserId, request.Note);
                incident.SetModified(request.UserId);
                succeeded++;
            }
            catch (Exception ex)
            {
                errors.Add($"{incident.PublicId}: {ex.Message}");
            }
        }

        var foundIds = incidents.Select(i => i.PublicId).ToHashSet();
        foreach (var id in request.IncidentIds.Where(id => !foundIds.Contains(id)))
        {
            errors.Add($"{id}: Incident not found");
        }

        // One save covers all resolved incidents; if it throws, none are stored.
        await _dbContext.SaveChangesAsync(cancellationToken);

        return new BulkIncidentResultDto(succeeded, errors.Count, errors);
    }
}
