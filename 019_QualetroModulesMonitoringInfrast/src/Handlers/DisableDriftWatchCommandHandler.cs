/*
 * Turns off schema validation for the non-deleted monitors in one project environment whose
 * endpoints belong to a given API spec, and reports how many changed. The project, environment and
 * spec are resolved in turn, with the environment and spec lookups throwing a not-found error when
 * missing. Candidate monitors are then loaded from the monitoring context and matched in memory
 * against the spec's endpoint ids, and changes are saved only when at least one monitor was
 * switched.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Contracts;
using Qualetro.Modules.Monitoring.Application.Commands.DisableDriftWatch;
using Qualetro.Modules.Monitoring.Contracts.Dtos;
using Qualetro.Modules.Monitoring.Domain.Enums;
using Qualetro.Modules.Monitoring.Infrastructure.Data;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Monitoring.Infrastructure.Handlers;

public class DisableDriftWatchCommandHandler : ICommandHandler<DisableDriftWatchCommand, DriftWatchDisableResultDto>
{
    private readonly ProjectsDbContext _projectsDbContext;
    private readonly MonitoringDbContext _dbContext;
    private readonly IApiDesignModule _apiDesignModule;

    public DisableDriftWatchCommandHandler(
        ProjectsDbContext projectsDbContext,
        MonitoringDbContext dbContext,
        IApiDesignModule apiDesignModule)
    {
        _projectsDbContext = projectsDbContext;
        _dbContext = dbContext;
        _apiDesignModule = apiDesignModule;
    }

    public async Task<DriftWatchDisableResultDto> Handle(DisableDriftWatchCommand request, CancellationToken cancellationToken)
    {
        // Every later lookup is scoped to this project id, so an environment or spec from another
        // project is not found.
        var projectId = await _projectsDbContext.RequireProjectIdAsync(request.ProjectPublicId, request.OrganizationId, cancellationToken);

        // Read-only lookup: only the internal id is needed to filter monitors.
        var environment = await _projectsDbContext.Environments
            .AsNoTracking()
            .Where(e => e.PublicId == request.EnvironmentPublicId && e.ProjectId == projectId)
            .Select(e => new { e.Id })
            .FirstOrDefaultAsync(cancellationToken)
            ?? throw new NotFoundException("Environment not found or does not belong to the project.", "ENVIRONMENT_NOT_FOUND");

        var specId = await _apiDesignModule.GetSpecIdInProjectAsync(request.SpecPublicId, projectId, cancellationToken)
            ?? throw new NotFoundException("API specification not found.", "SPEC_NOT_FOUND");

        var endpoints = await _apiDesignModule.GetEndpointsForMonitoringAsync(specId, null, cancellationToken);
        // A set keeps the per-monitor membership check cheap.
        var specEndpointIds = endpoints.Select(e => e.Id).ToHashSet();

        // Monitors already Off are excluded, so they are neither rewritten nor counted; with three
        // matching monitors, one already Off, the result is 2.
        var monitorsWithModeSet = await _dbContext.Monitors
            .Where(m => m.ProjectId == projectId
                        && m.EnvironmentId == environment.Id
                        && m.EndpointId != null
                        && !m.IsDeleted
                        && m.SchemaValidationMode != SchemaValidationMode.Off)
            .ToListAsync(cancellationToken);

        var updated = 0;
        // The query excluded null endpoint ids, so the non-null assertion holds here.
        foreach (var monitor in monitorsWithModeSet.Where(m => specEndpointIds.Contains(m.EndpointId!.Value)))
        {
            monitor.SetSchemaValidationMode(SchemaValidationMode.Off);
            monitor.SetModified(request.ActorUserId);
            updated++;
        }

        // Skipping the save avoids a database round trip when nothing changed.
        if (updated > 0)
            await _dbContext.SaveChangesAsync(cancellationToken);

        return new DriftWatchDisableResultDto(updated);
    }
}
