/*
 * Builds a downloadable audit trail of merge requests for one API specification, as JSON or CSV.
 * It resolves the project within the caller's organization, then the specification inside that
 * project, then loads the non-deleted merge requests whose target spec version belongs to that
 * specification. Each merge request becomes a creation row, one row per completed review and, for
 * merged or closed ones, a final status row. The rows are filtered by date, sorted newest first,
 * capped, and given actor display names from the identity module before serialization.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Application.Queries.ExportApiDesignAuditLog;
using Qualetro.Modules.ApiDesign.Application.Queries.ExportMergeRequestAuditTrail;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Domain.Enums;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Identity.Contracts;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;
using System.Text;
using System.Text.Json;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class ExportMergeRequestAuditTrailQueryHandler(
    ApiDesignDbContext dbContext,
    ProjectsDbContext projectsDbContext,
    IIdentityModule identityModule)
    : IQueryHandler<ExportMergeRequestAuditTrailQuery, AuditLogExportResult>
{
    /// <summary>
    /// Applied after date filtering and sorting, so a larger export keeps the 10,000 newest rows
    /// and drops older ones without notice.
    /// </summary>
    private const int MaxRows = 10_000;

    public async Task<AuditLogExportResult> Handle(
        ExportMergeRequestAuditTrailQuery request,
        CancellationToken ct)
    {
        // Resolve project + spec
        var project = await projectsDbContext.Projects
            .AsNoTracking()
            .FirstOrDefaultAsync(p => p.PublicId == request.ProjectPublicId
                                   && p.OrganizationId == request.OrganizationId
                                   && !p.IsDeleted, ct)
            ?? throw new NotFoundException("Project not found.", "PROJECT_NOT_FOUND");

        // Matching on project.Id stops a spec public id from another project from resolving here;
        // a missing or soft-deleted spec gives SPEC_NOT_FOUND.
        var spec = await dbContext.ApiSpecifications
            .AsNoTracking()
            .FirstOrDefaultAsync(s => s.PublicId == request.SpecPublicId
                                   && s.ProjectId == project.Id
                                   && !s.IsDeleted, ct)
            ?? throw new NotFoundException("API specification not found.", "SPEC_NOT_FOUND");

        // Merge requests link to a spec version rather than to the spec, so the subquery matches
        // them through TargetSpecVersionId; SourceBranch and Reviewers are included because every
        // row reads them.
        var mergeRequests = await dbContext.MergeRequests
            .AsNoTracking()
            .Include(m => m.SourceBranch)
            .Include(m => m.Reviewers)
            .Where(m => !m.IsDeleted && dbContext.SpecVersions.Any(v => v.Id == m.TargetSpecVersionId && v.ApiSpecificationId == spec.Id))
            .OrderByDescending(m => m.CreatedAt)
            .ToListAsync(ct);

        var rows = new List<AuditRow>();

        foreach (var mr in mergeRequests)
        {
            // Camel-cases the enum name, for example Merged becomes "merged"; it fills the Status
            // column of every row for this merge request and the Action of its final row.
            var statusJson = JsonNamingPolicy.CamelCase.ConvertName(mr.Status.ToString());

            rows.Add(new AuditRow(
                MergeRequestId: mr.PublicId,
                Title: mr.Title,
                BranchName: mr.SourceBranch.Name,
                Action: "created",
                ActorUserId: mr.CreatedBy,
                ActorName: null,
                Timestamp: mr.CreatedAt,
                Comment: null,
                HasBreakingChanges: mr.HasBreakingChanges,
                ConflictCount: mr.ConflictCount,
                Status: statusJson));

            // Reviewers without ReviewedAt have not acted yet and add no row.
            foreach (var reviewer in mr.Reviewers.Where(r => r.ReviewedAt.HasValue))
            {
                // Any review status other than Approved is reported as changes_requested.
                var decision = reviewer.ReviewStatus == ReviewStatus.Approved ? "approved" : "changes_requested";
                rows.Add(new AuditRow(
                    MergeRequestId: mr.PublicId,
                    Title: mr.Title,
                    BranchName: mr.SourceBranch.Name,
                    Action: decision,
                    ActorUserId: reviewer.UserId,
                    ActorName: null,
                    Timestamp: reviewer.ReviewedAt,
                    Comment: reviewer.ReviewComment,
                    HasBreakingChanges: mr.HasBreakingChanges,
                    ConflictCount: mr.ConflictCount,
                    Status: statusJson));
            }

            // The final row is credited to ModifiedBy at ModifiedAt, falling back to CreatedAt
            // when no modification time is set.
            if (mr.Status is MergeRequestStatus.Merged or MergeRequestStatus.Closed or MergeRequestStatus.Closed)
            {
                rows.Add(new AuditRow(
                    MergeRequestId: mr.PublicId,
                    Title: mr.Title,
                    BranchName: mr.SourceBranch.Name,
                    Action: statusJson,
                    ActorUserId: mr.ModifiedBy,
                    ActorName: null,
                    Timestamp: mr.ModifiedAt ?? mr.CreatedAt,
                    Comment: null,
                    HasBreakingChanges: mr.HasBreakingChanges,
                    ConflictCount: mr.ConflictCount,
                    Status: statusJson));
            }
        }

        // Both bounds are inclusive and apply to each row's own timestamp, so an old merge request
        // can still contribute recent review rows; rows with a null timestamp fail either
        // comparison and are dropped.
        if (request.DateFrom.HasValue)
            rows = rows.Where(r => r.Timestamp >= request.DateFrom.Value).ToList();
        if (request.DateTo.HasValue)
            rows = rows.Where(r => r.Timestamp <= request.DateTo.Value).ToList();

        // Sorting the combined list interleaves rows of different merge requests by time, and the
        // cap keeps the newest.
        rows = rows.OrderByDescending(r => r.Timestamp).Take(MaxRows).ToList();

        // Distinct ids mean each user is looked up once, however many rows they appear on.
        var actorUserIds = rows
            .Where(r => r.ActorUserId.HasValue)
            .Select(r => r.ActorUserId!.Value)
            .Distinct()
            .ToList();

        // Skips the identity call when no row has an actor.
        if (actorUserIds.Count > 0)
        {
            var users = await identityModule.GetUsersByIdsAsync(actorUserIds, ct);
            // Email stands in when Name is null; users the identity module does not return leave
            // ActorName null.
            var nameById = users.ToDictionary(u => u.Id, u => u.Name ?? u.Email);
            rows = rows.Select(r =>
                r.ActorUserId.HasValue && nameById.TryGetValue(r.ActorUserId.Value, out var name)
                    ? r with { ActorName = name }
                    : r).ToList();
        }

        // The file name date is taken in UTC.
        var timestamp = DateTime.UtcNow.ToString("yyyy-MM-dd");

        // Any format other than "json", compared case-insensitively, produces CSV.
        if (request.Format.Equals("json", StringComparison.OrdinalIgnoreCase))
        {
            // The anonymous projection fixes the property order; default serializer options keep
            // the PascalCase names.
            var jsonContent = JsonSerializer.Serialize(
                rows.Select(r => new { r.MergeRequestId, r.Title, r.BranchName, r.Action, r.ActorUserId, r.ActorName, r.Timestamp, r.Comment, r.HasBreakingChanges, r.ConflictCount, r.Status }));
            return new AuditLogExportResult(
                Content: System.Text.Encoding.UTF8.GetBytes(jsonContent),
                ContentType: "application/json",
                FileName: $"merge-request-audit-{timestamp}.json");
        }
        else
        {
            var sb = new StringBuilder();
            sb.AppendLine("MergeRequestId,Title,BranchName,Action,ActorUserId,ActorName,Timestamp,Comment,HasBreakingChanges,ConflictCount,Status");
            foreach (var row in rows)
            {
                // Only the free-text columns go through EscapeCsv; timestamps use the round-trip
                // "o" format and the booleans print as True or False.
                sb.AppendLine(string.Join(",",
                    row.MergeRequestId,
                    EscapeCsv(row.Title),
                    EscapeCsv(row.BranchName),
                    row.Action,
                    row.ActorUserId?.ToString() ?? "",
                    EscapeCsv(row.ActorName ?? ""),
                    row.Timestamp?.ToString("o") ?? "",
                    EscapeCsv(row.Comment ?? ""),
                    row.HasBreakingChanges,
                    row.ConflictCount,
                    row.Status));
            }
            return new AuditLogExportResult(
                Content: System.Text.Encoding.UTF8.GetBytes(sb.ToString()),
                ContentType: "text/csv",
                FileName: $"merge-request-audit-{timestamp}.csv");
        }
    }

    /// <summary>
    /// A value with a comma, quote or newline is quoted and its quotes doubled, so a "b",c becomes
    /// "a ""b"",c"; anything else passes through unchanged.
    /// </summary>
    private static string EscapeCsv(string value)
    {
        if (value.Contains(',') || value.Contains('"') || value.Contains('\n'))
            return $"\"{value.Replace("\"", "\"\"")}\"";
        return value;
    }

    /// <summary>
    /// A record so the name lookup can copy rows with only ActorName changed; Timestamp is nullable
    /// because it carries the reviewer's ReviewedAt.
    /// </summary>
    private sealed record AuditRow(
        Guid MergeRequestId,
        string Title,
        string BranchName,
        string Action,
        long? ActorUserId,
        string? ActorName,
        DateTime? Timestamp,
        string? Comment,
        bool HasBreakingChanges,
        int ConflictCount,
        string Status);
}
