/*
 * Reads an organization's API-design audit entries, optionally bounded by inclusive CreatedAt
 * dates, takes the newest 10,000, pairs each with its specification's name and returns them as
 * UTF-8 bytes with a content type and a file name dated to the export day. A Format of "json" in
 * any letter case gives JSON, and any other value gives CSV.
 */
using System.Text;
using System.Text.Json;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Application.Queries.ExportApiDesignAuditLog;
using Qualetro.Shared.CQRS;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class ExportApiDesignAuditLogQueryHandler(ApiDesignDbContext dbContext)
    : IQueryHandler<ExportApiDesignAuditLogQuery, AuditLogExportResult>
{
    private readonly ApiDesignDbContext _dbContext = dbContext;

    public async Task<AuditLogExportResult> Handle(ExportApiDesignAuditLogQuery request, CancellationToken cancellationToken)
    {
        var query = _dbContext.ApiDesignAuditEntries.AsNoTracking()
            .Where(e => e.OrganizationId == request.OrganizationId);

        if (request.DateFrom.HasValue)
            query = query.Where(e => e.CreatedAt >= request.DateFrom.Value);
        if (request.DateTo.HasValue)
            query = query.Where(e => e.CreatedAt <= request.DateTo.Value);

        // The cap is applied before the inner join, so it counts audit entries; entries with no
        // matching specification are then dropped, which can leave fewer than 10,000.
        var entries = await query
            .OrderByDescending(e => e.CreatedAt)
            .Take(10_000)
            .Join(_dbContext.ApiSpecifications.AsNoTracking(), e => e.ApiSpecificationId, s => s.Id, (e, s) => new { Entry = e, SpecName = s.Name })
            .ToListAsync(cancellationToken);

        // The file name carries the UTC day of the export, not the dates of the entries.
        var fileDate = DateTime.UtcNow.ToString("yyyy-MM-dd");

        if (request.Format.Equals("json", StringComparison.OrdinalIgnoreCase))
        {
            // ActorType is written as its enum name, or null when absent; ChangedFields and
            // Details appear only in this JSON form.
            var json = JsonSerializer.Serialize(entries.Select(e => new
            {
                e.Entry.PublicId, e.SpecName, e.Entry.EntityType, e.Entry.EntityPublicId,
                e.Entry.Action, e.Entry.ActorUserId, e.Entry.ActorUserName,
                ActorType = e.Entry.ActorType?.ToString(), e.Entry.ActorApiKeyName,
                e.Entry.ChangedFields, e.Entry.Details, e.Entry.CreatedAt
            }));
            return new AuditLogExportResult(
                Encoding.UTF8.GetBytes(json),
                "application/json",
                $"api-design-audit-{fileDate}.json");
        }

        var sb = new StringBuilder();
        // The header order must match the Join arguments below, ten columns each.
        sb.AppendLine("Id,SpecName,EntityType,EntityId,Action,ActorUserId,ActorUserName,ActorType,ActorApiKeyName,CreatedAt");
        foreach (var e in entries)
        {
            // Only text fields go through EscapeCsv, and nullable ones become empty strings first
            // because EscapeCsv calls Contains on the value; CreatedAt uses the ISO 8601
            // round-trip format.
            sb.AppendLine(string.Join(",",
                e.Entry.PublicId,
                EscapeCsv(e.SpecName),
                EscapeCsv(e.Entry.EntityType),
                e.Entry.EntityPublicId,
                EscapeCsv(e.Entry.Action),
                e.Entry.ActorUserId,
                EscapeCsv(e.Entry.ActorUserName ?? ""),
                e.Entry.ActorType?.ToString() ?? "",
                EscapeCsv(e.Entry.ActorApiKeyName ?? ""),
                e.Entry.CreatedAt.ToString("o")
            ));
        }

        return new AuditLogExportResult(
            Encoding.UTF8.GetBytes(sb.ToString()),
            "text/csv",
            $"api-design-audit-{fileDate}.csv");
    }

    /// <summary>
    /// Wraps a value in double quotes when it contains a comma, a double quote or a line feed,
    /// doubling inner quotes, so a"b becomes "a""b"; a lone carriage return does not trigger
    /// quoting.
    /// </summary>
    private static string EscapeCsv(string value)
    {
        if (value.Contains(',') || value.Contains('"') || value.Contains('\n'))
            return $"\"{value.Replace("\"", "\"\"")}\"";
        return value;
    }
}
