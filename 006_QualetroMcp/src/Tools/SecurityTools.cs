using System.ComponentModel;
using System.Text.Json;
using MediatR;
using ModelContextProtocol.Server;
using Qualetro.Modules.Identity.Contracts;
using Qualetro.Modules.Security.Application.Commands.BulkUpdateFindingStatus;
using Qualetro.Modules.Security.Application.Commands.UpdateFindingStatus;
using Qualetro.Modules.Security.Application.Queries.ExportFindingsSarif;
using Qualetro.Modules.Security.Application.Queries.GetFindingDetail;
using Qualetro.Modules.Security.Application.Queries.GetFindingRemediation;
using Qualetro.Modules.Security.Application.Queries.GetFindings;
using Qualetro.Modules.Security.Application.Queries.GetSecurityScore;
using Qualetro.Modules.Security.Application.Queries.GetSecurityTrend;
using Qualetro.Modules.Security.Domain.Enums;

namespace Qualetro.Mcp.Tools;

/// <summary>
/// MCP tools for the security findings of the session's project: reading and triaging them, their
/// remediation, the project's security score and the SARIF export.
/// </summary>
[McpServerToolType]
public class SecurityTools
{
    [McpServerTool(Name = "get_security_findings"), Description("List the security findings of the active project, ordered by severity, optionally filtered by status and severity. Pass findingId to get one finding in full instead: its description, the raw request/response evidence and the reproduction curl. Requires project context.")]
    [RequireMcpPermission("security:read")]
    public static async Task<string> GetSecurityFindings(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Public ID (GUID) of one finding to read in full; omit to list")] string? findingId = null,
        [Description("List filter: 'open', 'inProgress', 'fixed', 'falsePositive', 'acceptedRisk' or 'duplicate'")] string? status = null,
        [Description("List filter: 'info', 'low', 'medium', 'high' or 'critical'")] string? severity = null,
        [Description("Number of findings to skip (default 0)")] int skip = 0,
        [Description("Number of findings to return (default 50, max 100)")] int take = 50,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        // Every tool in this class reads ProjectPublicId!.Value after this check.
        session.RequireProjectContext();
        // The session's organization takes precedence over the user's, here and in every tool
        // below.
        var orgId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();

        // A findingId switches to the detail query. status, severity, skip and take are then
        // ignored.
        if (findingId is not null)
        {
            var detail = await mediator.Send(new GetFindingDetailQuery(
                orgId, session.ProjectPublicId!.Value, McpToolHelper.ParseGuid(findingId, nameof(findingId))), cancellationToken);
            // The detail reply keeps the finding and its raw evidence under two separate keys.
            return JsonSerializer.Serialize(new { finding = detail.Finding, evidence = detail.EvidenceJson }, McpToolHelper.JsonOptions);
        }

        // Take is clamped to 1..100, so 0 becomes 1 and 500 becomes 100. Skip is passed as given.
        // A null status or severity means no filter on it.
        var findings = await mediator.Send(new GetFindingsQuery(
            orgId, session.ProjectPublicId!.Value,
            Parse<FindingStatus>(status, nameof(status)), Parse<Severity>(severity, nameof(severity)),
            ScannerId: null, AssignedToUserId: null, AssignedToMe: false, CurrentUserId: currentUser.GetRequiredUserId(),
            Search: null, SortBy: GetFindingsSortBy.Severity, Skip: skip, Take: Math.Clamp(take, 1, 100)), cancellationToken);
        return JsonSerializer.Serialize(findings, McpToolHelper.JsonOptions);
    }

    [McpServerTool(Name = "get_finding_remediation"), Description("Get remediation advice for one security finding. May spend AI budget: call it for findings you intend to act on. Requires project context.")]
    [RequireMcpPermission("security:read")]
    public static async Task<string> GetFindingRemediation(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Public ID (GUID) of the finding")] string findingId,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();
        var orgId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();

        var remediation = await mediator.Send(new GetFindingRemediationQuery(
            orgId, session.ProjectPublicId!.Value, McpToolHelper.ParseGuid(findingId, nameof(findingId)),
            currentUser.GetRequiredUserId()), cancellationToken);
        return JsonSerializer.Serialize(remediation, McpToolHelper.JsonOptions);
    }

    /// <summary>
    /// One id goes through the strict single command (an illegal transition is an error); several
    /// go through the best-effort bulk command, whose failures are answered as skipped.
    /// </summary>
    [McpServerTool(Name = "update_finding_status"), Description("Set the status of one or more security findings: 'inProgress', 'fixed', 'falsePositive', 'acceptedRisk' (resolutionNotes required) or 'duplicate' ('open' reopens). One id is strict: an illegal transition is an error, else the updated finding is returned. Several comma-separated ids are best-effort: valid ones are updated and each skipped id is listed with its reason. Requires project context.")]
    [RequireMcpPermission("security:write")]
    public static async Task<string> UpdateFindingStatus(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Public ID (GUID) of the finding, or several comma-separated")] string findingIds,
        [Description("New status: 'open', 'inProgress', 'fixed', 'falsePositive', 'acceptedRisk' or 'duplicate'")] string status,
        [Description("Why — required for 'acceptedRisk'")] string? resolutionNotes = null,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();
        var userId = currentUser.GetRequiredUserId();
        var orgId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();
        // Duplicates are kept, so 'a,a' counts as two ids and takes the bulk path below.
        var ids = McpToolHelper.ParseGuidList(findingIds, nameof(findingIds));
        // Parse matches enum names ignoring case. It rejects any other text and lists the valid
        // names in camelCase, the form JsonOptions writes enums in.
        var newStatus = Parse<FindingStatus>(status, nameof(status))!.Value;

        // Absent notes reach the single command as an empty string but the bulk command as null.
        if (ids.Count == 1)
        {
            var updated = await mediator.Send(new UpdateFindingStatusCommand(
                orgId, session.ProjectPublicId!.Value, ids[0], newStatus, null, resolutionNotes ?? "", userId), cancellationToken);
            return JsonSerializer.Serialize(new { status = "updated", finding = updated }, McpToolHelper.JsonOptions);
        }

        var result = await mediator.Send(new BulkUpdateFindingStatusCommand(
            orgId, session.ProjectPublicId!.Value, ids, newStatus, null, resolutionNotes, userId), cancellationToken);
        // The status is 'updated' even when every id was skipped. updatedCount is then 0, and
        // skipped lists each id with its reason.
        return JsonSerializer.Serialize(new
        {
            status = "updated",
            updatedCount = result.UpdatedCount,
            skipped = result.Failures.Select(f => new { findingId = f.FindingId, reason = f.Reason })
        }, McpToolHelper.JsonOptions);
    }

    [McpServerTool(Name = "get_security_score"), Description("Get the security score (0-100) of the active project with its open findings by severity. Pass trendDays for the score per day over that many days. Requires project context.")]
    [RequireMcpPermission("security:read")]
    public static async Task<string> GetSecurityScore(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Also return the daily trend over this many days (e.g. 30)")] int? trendDays = null,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();
        var orgId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();

        var score = await mediator.Send(new GetSecurityScoreQuery(orgId, session.ProjectPublicId!.Value), cancellationToken);
        // The trend is queried only when trendDays is given. Otherwise a single query runs and
        // trend is serialized as null.
        var trend = trendDays is { } days
            ? (await mediator.Send(new GetSecurityTrendQuery(orgId, session.ProjectPublicId!.Value, days), cancellationToken)).Points
            : null;
        return JsonSerializer.Serialize(new { current = score, trend }, McpToolHelper.JsonOptions);
    }

    [McpServerTool(Name = "export_findings_sarif"), Description("Export the security findings of the active project as a SARIF 2.1.0 document for code-scanning tools, optionally only those of one status. Requires project context.")]
    [RequireMcpPermission("security:read")]
    public static async Task<string> ExportFindingsSarif(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Only findings of this status (e.g. 'open'); omit for all")] string? status = null,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();
        var orgId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();

        // The query's string is returned verbatim as the reply, without passing through
        // JsonOptions, so the SARIF document keeps its own shape.
        return await mediator.Send(new ExportFindingsSarifQuery(
            orgId, session.ProjectPublicId!.Value, Parse<FindingStatus>(status, nameof(status))), cancellationToken);
    }

    /// <summary>An optional enum argument by name, case-insensitive; null stays null.</summary>
    private static T? Parse<T>(string? value, string paramName) where T : struct, Enum =>
        value is null ? null
        : Enum.TryParse<T>(value, ignoreCase: true, out var parsed) ? parsed
        : throw new McpContextException($"Invalid {paramName} '{value}'. Use one of: {string.Join(", ", Enum.GetNames<T>().Select(JsonNamingPolicy.CamelCase.ConvertName))}.");
}
