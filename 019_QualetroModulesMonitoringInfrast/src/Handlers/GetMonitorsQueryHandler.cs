/*
 * Lists a project's non-deleted monitors one page at a time, optionally filtered by enabled state,
 * and returns that page with the total number of matches. The project is resolved from its public
 * id within the organization, and its internal id scopes the monitor query. The monitors on the
 * page have their internal environment ids translated to public ids with a single lookup in the
 * projects context before each monitor is mapped to a DTO.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Monitoring.Application.Queries.GetMonitors;
using Qualetro.Modules.Monitoring.Contracts.Dtos;
using Qualetro.Modules.Monitoring.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Modules.Monitoring.Domain.Entities;
using Qualetro.Modules.Projects.Domain.Entities;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.Abstractions;

namespace Qualetro.Modules.Monitoring.Infrastructure.Handlers;

public class GetMonitorsQueryHandler
    : IQueryHandler<GetMonitorsQuery, MonitorListDto>
{
    private readonly MonitoringDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;

    public GetMonitorsQueryHandler(
        MonitoringDbContext dbContext,
        ProjectsDbContext projectsDbContext)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
    }

    public async Task<MonitorListDto> Handle(GetMonitorsQuery request, CancellationToken cancellationToken)
    {
        var projectId = await _projectsDbContext.RequireProjectIdAsync(request.ProjectPublicId, request.OrganizationId, cancellationToken);

        var query = _dbContext.Monitors.AsNoTracking()
            .Where(m => m.ProjectId == projectId && !m.IsDeleted);

        if (request.IsEnabled.HasValue)
            query = query.Where(m => m.IsEnabled == request.IsEnabled.Value);

        // The count runs before Skip/Take, so totalCount covers the whole filtered set rather than
        // the page. For example, 45 matches with Skip 40 and Take 20 return 5 rows and a
        // totalCount of 45.
        var totalCount = await query.CountAsync(cancellationToken);

        // Ordering by Name before Skip/Take keeps the pages in name order. Monitors with the same
        // name have no defined order relative to each other.
        var monitors = await query
            .OrderBy(m => m.Name)
            .Skip(request.Skip)
            .Take(request.Take)
            .ToListAsync(cancellationToken);

        // Batch-load environment PublicIds in one query
        var environmentIds = monitors
            .Where(m => m.EnvironmentId.HasValue)
            .Select(m => m.EnvironmentId!.Value)
            .Distinct()
            .ToList();

        // When no monitor on the page has an environment, the database query is skipped and an
        // empty map is used instead.
        var envPublicIds = environmentIds.Count > 0
            ? await _projectsDbContext.Environments.AsNoTracking()
                .Where(e => environmentIds.Contains(e.Id))
                .ToDictionaryAsync(e => e.Id, e => e.PublicId, cancellationToken)
            : new Dictionary<long, Guid>();

        var dtos = monitors.Select(m =>
        {
            // A monitor with no environment, or whose environment id is missing from the map, gets
            // a null public id instead of an error.
            Guid? environmentPublicId = m.EnvironmentId.HasValue && envPublicIds.TryGetValue(m.EnvironmentId.Value, out var eid)
                ? eid : null;
            return m.ToDto(environmentPublicId);
        }).ToList();

        return new MonitorListDto(dtos, totalCount);
    }
}
