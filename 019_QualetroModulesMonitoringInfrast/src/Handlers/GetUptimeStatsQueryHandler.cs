/*
 * Serves an uptime-statistics query for a single monitor. It first checks that the monitor exists,
 * is not soft-deleted, and belongs to a project in the caller's organization, and only then asks
 * the uptime calculation service for the numbers. Monitors and projects are held in separate
 * database contexts, so ownership is confirmed with a second query instead of a join.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Monitoring.Application.Queries.GetUptimeStats;
using Qualetro.Modules.Monitoring.Contracts.Dtos;
using Qualetro.Modules.Monitoring.Infrastructure.Data;
using Qualetro.Modules.Monitoring.Infrastructure.Services;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Monitoring.Infrastructure.Handlers;

public class GetUptimeStatsQueryHandler : IQueryHandler<GetUptimeStatsQuery, UptimeStatsDto>
{
    private readonly MonitoringDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;
    private readonly IUptimeCalculationService _uptimeCalculation;

    public GetUptimeStatsQueryHandler(
        MonitoringDbContext dbContext,
        ProjectsDbContext projectsDbContext,
        IUptimeCalculationService uptimeCalculation)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
        _uptimeCalculation = uptimeCalculation;
    }

    public async Task<UptimeStatsDto> Handle(GetUptimeStatsQuery request, CancellationToken cancellationToken)
    {
        var monitor = await _dbContext.Monitors
            .AsNoTracking()
            .FirstOrDefaultAsync(m => m.PublicId == request.MonitorPublicId && !m.IsDeleted, cancellationToken);

        if (monitor is null)
        {
            throw new NotFoundException("Monitor not found.", "MONITOR_NOT_FOUND");
        }

        // The monitor row stores only its project id, so membership in the requesting organization
        // is checked against the projects context. AnyAsync answers this without loading the
        // project.
        var projectInOrg = await _projectsDbContext.Projects
            .AsNoTracking()
            .AnyAsync(p => p.Id == monitor.ProjectId && p.OrganizationId == request.OrganizationId, cancellationToken);

        if (!projectInOrg)
        {
            // This reuses the same message and code as the missing-monitor case, so a monitor in
            // another organization gets the same response as one that does not exist.
            throw new NotFoundException("Monitor not found.", "MONITOR_NOT_FOUND");
        }

        // The service is keyed by the internal Id, not the PublicId that the query carried.
        return await _uptimeCalculation.CalculateAsync(monitor.Id, cancellationToken);
    }
}
