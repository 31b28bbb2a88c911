/*
 * Finds the monitor by public id within the requesting organization, ignoring soft-deleted ones,
 * and throws a not-found error if none matches. It then counts that monitor's alert rules and
 * reads one page of them, both without change tracking. Each rule becomes a history entry with
 * camel-cased enum names and an optional trigger-to-resolve duration.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Monitoring.Application.Queries.GetAlertHistory;
using Qualetro.Modules.Monitoring.Contracts.Dtos;
using Qualetro.Modules.Monitoring.Domain.Entities;
using Qualetro.Modules.Monitoring.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Monitoring.Infrastructure.Handlers;

/// <summary>
/// Query handler: paginated alert-rule history against
/// the current org's monitor.
///
/// <para>
/// "Most recent history" sorts by
/// <c>coalesce(LastTriggeredAt, CreatedAt)</c> — never-triggered rules fall back
/// to creation time.
/// </para>
/// </summary>
public class GetAlertHistoryQueryHandler(MonitoringDbContext dbContext)
    : IQueryHandler<GetAlertHistoryQuery, AlertHistoryListDto>
{
    /// <inheritdoc />
    public async Task<AlertHistoryListDto> Handle(GetAlertHistoryQuery request, CancellationToken cancellationToken)
    {
        // Only the Id is projected, and the organization filter makes another organization's
        // monitor report as not found.
        var monitor = await dbContext.Monitors.AsNoTracking()
            .Where(m => m.PublicId == request.MonitorPublicId
                        && m.OrganizationId == request.OrganizationId
                        && !m.IsDeleted)
            .Select(m => new { m.Id })
            .FirstOrDefaultAsync(cancellationToken);
        if (monitor is null) throw new NotFoundException("Monitor not found.", "MONITOR_NOT_FOUND");

        var query = dbContext.MonitorAlerts.AsNoTracking()
            .Where(a => a.MonitorId == monitor.Id);

        // Counted before Skip/Take, so the total covers every rule of the monitor, not just this
        // page.
        var total = await query.CountAsync(cancellationToken);

        var items = await query
            .OrderByDescending(a => a.LastTriggeredAt ?? a.CreatedAt)
            .Skip(request.Skip)
            .Take(request.Take)
            .ToListAsync(cancellationToken);

        return new AlertHistoryListDto(items.Select(a =>
        {
            double? cycleMinutes = null;
            // A duration exists only when the resolve comes after the trigger: triggered 10:00 and
            // resolved 10:45 gives 45; a rule that fired again after its last resolve gets null.
            if (a.LastTriggeredAt.HasValue && a.LastResolvedAt.HasValue && a.LastResolvedAt.Value > a.LastTriggeredAt.Value)
                cycleMinutes = (a.LastResolvedAt.Value - a.LastTriggeredAt.Value).TotalMinutes;

            // ConvertName lowercases the leading capital, so an enum name such as "Firing" is sent
            // as "firing".
            return new AlertHistoryEntryDto(
                a.PublicId,
                JsonNamingPolicy.CamelCase.ConvertName(a.AlertType.ToString()),
                a.ConditionJson,
                a.IsEnabled,
                a.CooldownMinutes,
                JsonNamingPolicy.CamelCase.ConvertName(a.State.ToString()),
                a.LastTriggeredAt,
                a.LastResolvedAt,
                cycleMinutes);
        }).ToList(), total);
    }
}
