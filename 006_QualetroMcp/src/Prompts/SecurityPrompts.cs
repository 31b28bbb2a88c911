/*
 * Builds the triage_security_findings prompt. After the project check, it parses the optional
 * severity, loads up to 100 open findings of the session's project sorted by severity, and embeds
 * a trimmed JSON view of them in a single user message. That message fixes a per-finding order of
 * evidence, verification, remediation and status decision, and explains how update_finding_status
 * treats one id versus several. Severity parsing runs before the query, so a bad value stops the
 * prompt before any data is read.
 */
using System.ComponentModel;
using System.Text.Json;
using MediatR;
using Microsoft.Extensions.AI;
using ModelContextProtocol.Server;
using Qualetro.Mcp.Tools;
using Qualetro.Modules.Identity.Contracts;
using Qualetro.Modules.Security.Application.Queries.GetFindings;
using Qualetro.Modules.Security.Domain.Enums;

namespace Qualetro.Mcp.Prompts;

[McpServerPromptType]
public class SecurityPrompts
{
    [McpServerPrompt(Name = "triage_security_findings"), Description("Work through the open security findings of the active project. Loads them ordered by severity, then guides through verification, remediation and status decisions.")]
    public static async Task<IEnumerable<ChatMessage>> TriageSecurityFindings(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Only triage findings of this severity: 'info', 'low', 'medium', 'high' or 'critical'. Omit for all.")] string? severity = null,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        // The findings query below reads ProjectPublicId!.Value, which assumes this check has
        // passed.
        session.RequireProjectContext();
        var userId = currentUser.GetRequiredUserId();
        // As elsewhere, the session's organization is preferred over the user's own.
        var orgId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();

        // Throws McpContextException for any value outside the five names, ignoring case; null or
        // empty means no filter, so "HIGH" gives Severity.High and "hgh" fails.
        var severityFilter = ParseSeverity(severity);

        // Only Open findings, sorted by severity. The prompt tells the assistant the list is
        // already ordered, so changing SortBy makes that text wrong. With Take 100, 140 open
        // findings show as "100 of 140".
        var result = await mediator.Send(new GetFindingsQuery(
            orgId,
            session.ProjectPublicId!.Value,
            Status: FindingStatus.Open,
            Severity: severityFilter,
            ScannerId: null,
            AssignedToUserId: null,
            AssignedToMe: false,
            CurrentUserId: userId,
            Search: null,
            SortBy: GetFindingsSortBy.Severity,
            Skip: 0,
            Take: 100), cancellationToken);

        // Each finding is cut to identifying and triage fields; full descriptions and evidence are
        // left to the get_security_findings call the message asks for.
        var findingsJson = JsonSerializer.Serialize(
            result.Items.Select(f => new
            {
                f.Id,
                f.Severity,
                f.Confidence,
                f.ScannerId,
                f.OwaspCategory,
                f.Title,
                f.Path,
                f.Method,
                f.GuidanceId,
                f.AssignedToUserName,
                f.CreatedAt
            }),
            McpToolHelper.JsonOptions);

        // The header shows the loaded count against result.Total, and the filter note prints the
        // enum name, so input "HIGH" appears as severity 'High'. The rest of the text is fixed and
        // only refers to tools by name.
        return
        [
            new ChatMessage(ChatRole.User, $"Triage the open security findings below ({result.Items.Count} of {result.Total}\nshown{(severityFilter is null ? "" : $", filtered to severity '{severityFilter}'")}).\n\nFindings:\n{findingsJson}\n\nWork top-down — the list is already ordered by severity.\n\nFor each finding:\n\n1. **See what the scanner actually saw**: `get_security_findings(findingId: …)`\n   returns the full description plus the raw request/response evidence and the\n   reproduction curl. Do not decide anything from the title alone.\n\n2. **Verify against the spec** before you believe it: use the API design tools to\n   check whether the endpoint really behaves that way. Scanners produce false\n   positives, and `confidence` tells you how likely that is here.\n\n3. **Get the fix**: `get_finding_remediation(findingId: …)` writes advice for this\n   exact finding. Note that this one can spend AI budget — call it for findings you\n   intend to act on, not for every row.\n\n4. **Record the decision** with `update_finding_status`:\n   - `inProgress` — real, someone is fixing it\n   - `fixed` — the underlying issue is gone (re-run the scan to confirm)\n   - `falsePositive` — verified against the spec, the scanner is wrong\n   - `acceptedRisk` — real but deliberately accepted; always pass `resolutionNotes`\n     with the reason, that note is the only record of why\n   - `duplicate` — the same issue as another finding\n\nTwo behaviours of `update_finding_status` worth knowing before you use it: with a\n**single** id it is strict — an illegal status transition comes back as an error and\nyou get the updated finding. With **several** comma-separated ids it is best-effort —\nvalid ones are updated and the response lists every skipped id with its reason. Use\nthe batch form for a group you have already judged together (a whole scanner's\nworth of false positives), not as a shortcut past step 2.\n\nClose with `get_security_score(trendDays: 30)` so the summary says whether this\nproject is actually improving, and `export_findings_sarif` if the result needs to\nland in a code-scanning tool.")
        ];
    }

    /// <summary>
    /// Parses the optional severity argument. An unrecognised value is rejected rather
    /// than silently ignored — a typo would otherwise triage the wrong set of findings
    /// without asking.
    /// </summary>
    private static Severity? ParseSeverity(string? value) => value?.ToLowerInvariant() switch
    {
        null or "" => null,
        "info" => Severity.Info,
        "low" => Severity.Low,
        "medium" => Severity.Medium,
        "high" => Severity.High,
        "critical" => Severity.Critical,
        _ => throw new McpContextException($"Invalid severity '{value}'. Use 'info', 'low', 'medium', 'high' or 'critical'.")
    };
}
