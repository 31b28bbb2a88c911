/*
 * Looks up a monitor by its public id, then checks that its project belongs to the requesting
 * organization using the separate projects context, and pages through that monitor's check
 * history. Filters on time window and failure state are added to one query, which is counted once
 * before paging and then sorted newest first, sliced and projected into DTOs.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Monitoring.Application.Queries.GetMonitorChecks;
using Qualetro.Modules.Monitoring.Contracts.Dtos;
using Qualetro.Modules.Monitoring.Domain.Entities;
using Qualetro.Modules.Monitoring.Infrastructure.Data;
using Qualetro.Modules.Projects.Domain.Entities;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Monitoring.Infrastructure.Handlers;

/// <summary>
/// Returns paginated execution history (MonitorCheck rows) for a given monitor,
/// ordered by most recent execution first.
///
/// Use the default window (last 24 hours) for a quick overview, or pass explicit
/// From/To values to drill into a longer window. OnlyErrors = true is useful for
/// incident triage without scrolling through thousands of successful checks.
/// Throws NotFoundException if the monitor does not belong to the tenant.
/// </summary>
public class GetMonitorChecksQueryHandler
    : IQueryHandler<GetMonitorChecksQuery, MonitorCheckListDto>
{
    private readonly MonitoringDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;

    public GetMonitorChecksQueryHandler(
        MonitoringDbContext dbContext,
        ProjectsDbContext projectsDbContext)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
    }

    public async Task<MonitorCheckListDto> Handle(
        GetMonitorChecksQuery request,
        CancellationToken cancellationToken)
    {
        // Soft-deleted monitors are filtered out here, so they yield the same not-found error as
        // unknown ids.
        var monitor = await _dbContext.Monitors.AsNoTracking()
            .FirstOrDefaultAsync(
                m => m.PublicId == request.MonitorPublicId && !m.IsDeleted,
                cancellationToken);

        if (monitor is null)
        {
            throw new Qualetro.Shared.Exceptions.NotFoundException(
                "Monitor not found.", "MONITOR_NOT_FOUND");
        }

        // Ownership is checked through the projects context using the monitor's ProjectId, and a
        // monitor in another organization throws the same exception as a missing one.
        var monitorBelongsToOrganization = await _projectsDbContext.Projects.AsNoTracking()
            .AnyAsync(
                p => p.Id == monitor.ProjectId && p.OrganizationId == request.OrganizationId,
                cancellationToken);

        if (!monitorBelongsToOrganization)
        {
            throw new Qualetro.Shared.Exceptions.NotFoundException(
                "Monitor not found.", "MONITOR_NOT_FOUND");
        }

        var query = _dbContext.MonitorChecks.AsNoTracking()
            .Where(c => c.MonitorId == monitor.Id);

        // Without From the window starts 24 hours before now in UTC, and ExecutedAt is compared
        // against that UTC value.
        var from = request.From ?? DateTime.UtcNow.AddHours(-24);
        query = query.Where(c => c.ExecutedAt >= from);

        if (request.To.HasValue)
        {
            // The upper bound is inclusive, and with no To the window stays open-ended.
            query = query.Where(c => c.ExecutedAt <= request.To.Value);
        }

        // A null or false value leaves successful checks in the result.
        if (request.OnlyErrors == true)
        {
            query = query.Where(c => !c.IsSuccess);
        }

        // The count runs before Skip and Take, so totalCount covers every matching row, not just
        // the page.
        var totalCount = await query.CountAsync(cancellationToken);

        var skip = Math.Max(0, request.Skip);
        // Out-of-range paging is corrected rather than rejected: Skip -5 becomes 0, Take 0 becomes
        // 1 and Take 1000 becomes 500.
        var take = Math.Clamp(request.Take, 1, 500);

        // Sorting happens before Skip and Take so that each page is a stable slice of the
        // newest-first order.
        var items = await query
            .OrderByDescending(c => c.ExecutedAt)
            .Skip(skip)
            .Take(take)
            .Select(c => new MonitorCheckDto(
                c.PublicId,
                c.ExecutedAt,
                c.StatusCode,
                c.IsSuccess,
                c.ErrorMessage,
                c.ResponseTimeMs,
                c.DnsMs,
                c.ConnectMs,
                c.TlsMs,
                c.FirstByteMs,
                c.DownloadMs,
                c.ResponseBodyHash,
                c.SchemaValidationPassed,
                c.SchemaDriftCount))
            .ToListAsync(cancellationToken);

        return new MonitorCheckListDto(items, totalCount);
    }
}
