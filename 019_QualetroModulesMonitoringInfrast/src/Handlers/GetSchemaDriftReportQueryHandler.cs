using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Monitoring.Application.Queries.GetSchemaDriftReport;
using Qualetro.Modules.Monitoring.Contracts.Dtos;
using Qualetro.Modules.Monitoring.Domain.Entities;
using Qualetro.Modules.Monitoring.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Monitoring.Infrastructure.Handlers;

/// <summary>
/// Reports a monitor's schema validation results, newest check first. Only checks that have a
/// validation result count; the totals cover the whole time range, the entries at most Take checks.
/// </summary>
public class GetSchemaDriftReportQueryHandler : IQueryHandler<GetSchemaDriftReportQuery, SchemaDriftReportDto>
{
    /// <summary>
    /// Drift items are stored camelCase with the severity as its number (see SchemaValidationResult).
    /// </summary>
    private static readonly JsonSerializerOptions DriftItemJsonOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    private readonly MonitoringDbContext _dbContext;

    public GetSchemaDriftReportQueryHandler(MonitoringDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public async Task<SchemaDriftReportDto> Handle(GetSchemaDriftReportQuery request, CancellationToken cancellationToken)
    {
        var monitor = await _dbContext.Monitors
            .AsNoTracking()
            .Where(m => m.PublicId == request.MonitorPublicId && m.OrganizationId == request.OrganizationId && !m.IsDeleted)
            .Select(m => new { m.Id, m.PublicId })
            .FirstOrDefaultAsync(cancellationToken);

        if (monitor == null)
            throw new NotFoundException("Monitor not found.", "MONITOR_NOT_FOUND");

        var checks = _dbContext.MonitorChecks.AsNoTracking().Where(c => c.MonitorId == monitor.Id);

        // Both bounds are optional and inclusive.
        if (request.From.HasValue)
            checks = checks.Where(c => c.ExecutedAt >= request.From.Value);
        if (request.To.HasValue)
            checks = checks.Where(c => c.ExecutedAt <= request.To.Value);

        var query = checks.Join(
            _dbContext.SchemaValidationResults.AsNoTracking(),
            c => c.Id,
            r => r.MonitorCheckId,
            (c, r) => new { c.PublicId, c.ExecutedAt, r.Passed, r.ErrorCount, r.WarningCount, r.InfoCount, r.DriftItemsJson });

        var total = await query.CountAsync(cancellationToken);
        var passed = await query.CountAsync(x => x.Passed, cancellationToken);

        // Take is clamped to 1..500 like the checks list.
        var rows = await query
            .OrderByDescending(x => x.ExecutedAt)
            .Take(Math.Clamp(request.Take, 1, 500))
            .ToListAsync(cancellationToken);

        var entries = rows
            .Select(x => new SchemaDriftReportEntryDto(
                x.PublicId,
                x.ExecutedAt,
                x.Passed,
                x.ErrorCount,
                x.WarningCount,
                x.InfoCount,
                ParseDriftItems(x.DriftItemsJson)))
            .ToList();

        return new SchemaDriftReportDto(monitor.PublicId, entries, total, passed, total - passed);
    }

    /// <summary>
    /// Unreadable JSON yields an empty list rather than failing the report. Severity is sent as
    /// its camelCase name, highest first.
    /// </summary>
    private static IReadOnlyList<SchemaDriftItemDto> ParseDriftItems(string json)
    {
        List<SchemaDriftItem>? items;
        try
        {
            items = JsonSerializer.Deserialize<List<SchemaDriftItem>>(json, DriftItemJsonOptions);
        }
        catch (JsonException)
        {
            return Array.Empty<SchemaDriftItemDto>();
        }

        return items?
            .OrderByDescending(i => i.Severity)
            .Select(i => new SchemaDriftItemDto(
                i.Path,
                JsonNamingPolicy.CamelCase.ConvertName(i.Severity.ToString()),
                i.ChangeType,
                i.ExpectedValue,
                i.ActualValue))
            .ToList()
            ?? (IReadOnlyList<SchemaDriftItemDto>)Array.Empty<SchemaDriftItemDto>();
    }
}
