/*
 * Builds a monitor's detail view for one organization, looked up by the monitor's public id.
 * Handle loads the monitor if it is not deleted and checks through the projects database that its
 * project belongs to the requesting organization. It then adds environment, endpoint and
 * spec-version details from the projects database and the API design module. Last, it attaches the
 * ten latest checks and maps everything through ToDetailDto. Every query is read-only and
 * untracked.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;
using Qualetro.Modules.Monitoring.Application.Queries.GetMonitorById;
using Qualetro.Modules.Monitoring.Contracts.Dtos;
using Qualetro.Modules.Monitoring.Infrastructure.Data;
using Qualetro.Modules.ApiDesign.Contracts;
using Qualetro.Modules.Projects.Infrastructure.Data;

namespace Qualetro.Modules.Monitoring.Infrastructure.Handlers;

public class GetMonitorByIdQueryHandler : IQueryHandler<GetMonitorByIdQuery, MonitorDetailDto>
{
    private readonly MonitoringDbContext _dbContext;
    /// <summary>
    /// Used both for the organization check and for the environment's name and public id.
    /// </summary>
    private readonly ProjectsDbContext _projectsDbContext;
    private readonly IApiDesignModule _apiDesignModule;

    public GetMonitorByIdQueryHandler(
        MonitoringDbContext dbContext,
        ProjectsDbContext projectsDbContext,
        IApiDesignModule apiDesignModule)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
        _apiDesignModule = apiDesignModule;
    }

    public async Task<MonitorDetailDto> Handle(GetMonitorByIdQuery request, CancellationToken cancellationToken)
    {
        var monitor = await _dbContext.Monitors
            .AsNoTracking()
            .FirstOrDefaultAsync(
                m => m.PublicId == request.MonitorPublicId && !m.IsDeleted,
                cancellationToken);

        // A soft-deleted monitor is handled exactly like a missing one.
        if (monitor is null)
            throw new NotFoundException("Monitor not found.", "MONITOR_NOT_FOUND");

        var orgMatches = await _projectsDbContext.Projects
            .AsNoTracking()
            .AnyAsync(p => p.Id == monitor.ProjectId && p.OrganizationId == request.OrganizationId, cancellationToken);

        // Throws the same error as a missing monitor, so a caller from another organization cannot
        // tell whether the public id exists.
        if (!orgMatches)
            throw new NotFoundException("Monitor not found.", "MONITOR_NOT_FOUND");

        Guid? environmentPublicId = null;
        string? environmentName = null;
        if (monitor.EnvironmentId.HasValue)
        {
            var env = await _projectsDbContext.Environments
                .AsNoTracking()
                .Where(e => e.Id == monitor.EnvironmentId.Value)
                .Select(e => new { e.PublicId, e.Name })
                .FirstOrDefaultAsync(cancellationToken);

            // If the environment row is not found, both values stay null instead of failing the
            // request.
            environmentPublicId = env?.PublicId;
            environmentName = env?.Name;
        }

        var endpointDeleted = false;
        string? endpointName = null;
        if (monitor.EndpointId.HasValue)
        {
            var endpoint = await _apiDesignModule.GetEndpointContractAsync(monitor.EndpointId.Value, cancellationToken);
            // If the API design module no longer returns the referenced endpoint, the endpoint is
            // reported as deleted rather than throwing, and its name stays null.
            endpointDeleted = endpoint is null;

            if (endpoint is not null)
            {
                var endpointInfo = await _apiDesignModule.GetSpecInfoByEndpointIdsAsync(
                    [monitor.EndpointId.Value],
                    cancellationToken);

                // The endpoint's displayed name is the spec name looked up by endpoint id, and a
                // missing entry leaves it null.
                endpointName = endpointInfo.TryGetValue(monitor.EndpointId.Value, out var info)
                    ? info.SpecName
                    : null;
            }
        }

        string? specVersionNumber = null;
        if (monitor.SpecVersionId.HasValue)
        {
            var versions = await _apiDesignModule.GetSpecVersionsByIdsAsync([monitor.SpecVersionId.Value], cancellationToken);
            // An unknown version id likewise gives a null number.
            specVersionNumber = versions.TryGetValue(monitor.SpecVersionId.Value, out var version)
                ? version.VersionNumber
                : null;
        }

        // Returns the newest checks first, at most ten: a monitor with 25 checks returns only the
        // 10 with the latest ExecutedAt.
        var checks = await _dbContext.MonitorChecks
            .AsNoTracking()
            .Where(c => c.MonitorId == monitor.Id)
            .OrderByDescending(c => c.ExecutedAt)
            .Take(10)
            .Select(c => c.ToCheckDto())
            .ToListAsync(cancellationToken);

        return monitor.ToDetailDto(
            checks,
            environmentPublicId,
            null,
            null,
            endpointDeleted,
            environmentName,
            endpointName,
            specVersionNumber);
    }
}
