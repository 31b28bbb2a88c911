using Microsoft.AspNetCore.Http;
using ModelContextProtocol;
using ModelContextProtocol.Protocol;
using Qualetro.Modules.Billing.Domain.Enums;
using Qualetro.Modules.Dashboard.Application.Queries.GetOrgPlatformHealth;
using Qualetro.Modules.Dashboard.Application.Queries.GetProjectsHealth;
using Qualetro.Modules.Security.Application.Commands.BulkUpdateFindingStatus;
using Qualetro.Modules.Security.Application.Commands.CancelScanRun;
using Qualetro.Modules.Security.Application.Commands.CreatePersona;
using Qualetro.Modules.Security.Application.Commands.CreateScanProfile;
using Qualetro.Modules.Security.Application.Commands.DeletePersona;
using Qualetro.Modules.Security.Application.Commands.DeleteScanProfile;
using Qualetro.Modules.Security.Application.Commands.EnqueueScanRun;
using Qualetro.Modules.Security.Application.Commands.TestPersona;
using Qualetro.Modules.Security.Application.Commands.UpdateFindingStatus;
using Qualetro.Modules.Security.Application.Commands.UpdatePersona;
using Qualetro.Modules.Security.Application.Commands.UpdateScanProfile;
using Qualetro.Modules.Security.Application.Queries.ExportFindingsSarif;
using Qualetro.Modules.Security.Application.Queries.GetFindingDetail;
using Qualetro.Modules.Security.Application.Queries.GetFindingRemediation;
using Qualetro.Modules.Security.Application.Queries.GetFindings;
using Qualetro.Modules.Security.Application.Queries.GetGuidance;
using Qualetro.Modules.Security.Application.Queries.GetPersonaById;
using Qualetro.Modules.Security.Application.Queries.GetPersonas;
using Qualetro.Modules.Security.Application.Queries.GetScanProfileById;
using Qualetro.Modules.Security.Application.Queries.GetScanProfiles;
using Qualetro.Modules.Security.Application.Queries.GetScanRunById;
using Qualetro.Modules.Security.Application.Queries.GetScanRuns;
using Qualetro.Modules.Security.Application.Queries.GetSecurityScore;
using Qualetro.Modules.Security.Application.Queries.GetSecurityTrend;
using Qualetro.Modules.Security.Contracts.Dtos;
using Qualetro.Modules.Security.Domain.Enums;
using Qualetro.Shared.Exceptions;
using Xunit;

namespace Qualetro.Tests;

/// <summary>
/// Security through the program hosted in the test: a scan of the test's target API, where
/// GET /orders answers without credentials (the fault) and GET /users/{id} asks for them; then
/// the triage prompt, the module's other requests by group, and the dashboard's figures.
/// </summary>
[Collection(ProgramHost.Collection)]
public class SecurityTests(ProgramHost host)
{
    private const string GuardedSpec = """
        openapi: 3.0.3
        info: { title: Guarded NAME, version: 1.0.0 }
        components:
          securitySchemes:
            bearerAuth: { type: http, scheme: bearer }
        security: [ { bearerAuth: [] } ]
        paths:
          /orders:
            get: { responses: { '200': { description: ok }, '401': { description: no } } }
          /users/{id}:
            get:
              parameters: [ { name: id, in: path, required: true, schema: { type: string } } ]
              responses: { '200': { description: ok } }
          /health:
            get: { security: [], responses: { '200': { description: ok } } }
        """;

    private sealed record Scan(Guid Project, Guid Environment, Guid Spec, Guid Profile, ScanRunDto Run);

    /// <summary>
    /// Static because xUnit makes a new instance per test; the scan is shared by every test on the
    /// same host, so those tests leave its finding Open when they finish.
    /// </summary>
    private static Scan? _scan;
    private static ProgramHost? _scannedHost;

    private Guid Project => Guid.Parse(host.ProjectId);

    private static Task Guarded(HttpContext context)
    {
        var path = context.Request.Path.Value!;
        // Only /users is guarded: /orders answers 200 with or without credentials, which is the
        // fault the scan must report, and /health is never asked for.
        context.Response.StatusCode = path.StartsWith("/users") && !context.Request.Headers.ContainsKey("Authorization") ? 401 : 200;
        return context.Response.WriteAsync("{}");
    }

    private async Task<Guid> Id(string tool, Dictionary<string, object?> args, string property = "id")
    {
        var (json, isError) = await host.Call(tool, args);
        Assert.False(isError, json.ToString());
        // Most tools return the new id as "id"; import_spec returns it as "specificationId".
        return Guid.Parse(json.GetProperty(property).GetString()!);
    }

    private Task<ScanProfileDto> CreateProfile(Guid environment, Guid spec, string name) =>
        host.Send(new CreateScanProfileCommand(host.OrganizationId, Project, name, null, environment, spec,
            new Dictionary<string, bool>(), new Dictionary<string, IReadOnlyList<string>>(), [], 2, 0, 60, false, 1024,
            FuzzingIntensity.Off, host.UserId));

    private async Task<ScanRunDto> Finished(Guid run)
    {
        // 300 polls 100 ms apart give the run about 30 seconds before the timeout.
        for (var i = 0; i < 300; i++)
        {
            var dto = await host.Send(new GetScanRunByIdQuery(host.OrganizationId, Project, run));
            // Any status other than Queued or Running is final here, including Cancelled, so the
            // cancel test can wait with this too.
            if (dto.Status is not (ScanStatus.Queued or ScanStatus.Running))
                return dto;
            await Task.Delay(100);
        }
        throw new TimeoutException("The scan run did not finish. " + host.Log);
    }

    /// <summary>The host project's scan, made once per host.</summary>
    private async Task<Scan> Scanned()
    {
        // A different host has its own database, so the cached scan counts only when it was made
        // on this very host.
        if (_scan is not null && _scannedHost == host)
            return _scan;
        host.PutOnPaidPlan(PlanTier.Pro);
        host.Target.Handle = Guarded;
        var environment = await Id("create_environment", new() { ["name"] = "Scan target", ["type"] = "custom", ["baseUrl"] = TargetApi.Url });
        // A fresh GUID in the title gives each import its own title.
        var spec = await Id("import_spec", new() { ["content"] = GuardedSpec.Replace("NAME", Guid.NewGuid().ToString("N")) }, "specificationId");
        var profile = await CreateProfile(environment, spec, "Nightly");
        var queued = await host.Send(new EnqueueScanRunCommand(host.OrganizationId, Project, profile.Id, host.UserId));
        Assert.Equal(ScanStatus.Queued, queued.Status);
        (_scan, _scannedHost) = (new Scan(Project, environment, spec, profile.Id, await Finished(queued.Id)), host);
        return _scan;
    }

    private Task<SecurityFindingListDto> Findings(FindingStatus? status = null) =>
        host.Send(new GetFindingsQuery(host.OrganizationId, Project, status, null, null, null, false, host.UserId, null,
            GetFindingsSortBy.Severity, 0, 50));

    [Fact]
    public async Task A_scan_finds_the_operation_that_answers_without_credentials_and_nothing_on_the_guarded_one()
    {
        var scan = await Scanned();
        Assert.True(scan.Run.Status == ScanStatus.Completed, scan.Run + host.Log);
        // Two checks, one per secured operation; /health opts out with an empty security list and
        // is not counted.
        Assert.Equal((2, 1, 1), (scan.Run.TotalChecks, scan.Run.ChecksFailed, scan.Run.ChecksPassed));
        // One open High finding takes the score from 100 to 90; later tests see 100 once it is
        // fixed or marked false positive and 90 when it is reopened.
        Assert.Equal(90, scan.Run.SecurityScore);
        // The guarded operation is probed without credentials, with its path parameter filled as
        // 1.
        Assert.Contains(host.Target.Requests, r => r.PathAndQuery == "/users/1" && !r.Headers.ContainsKey("Authorization"));
        Assert.DoesNotContain(host.Target.Requests, r => r.PathAndQuery == "/health");

        var finding = Assert.Single((await Findings()).Items);
        Assert.Equal(("/orders", "GET", "AUTH-001", Severity.High, FindingStatus.Open),
            (finding.Path, finding.Method, finding.GuidanceId, finding.Severity, finding.Status));
        // The finding records the run that first saw it.
        Assert.Equal(scan.Run.Id, finding.FirstSeenScanRunPublicId);
    }

    [Fact]
    public async Task The_triage_prompt_lists_the_open_findings_of_the_session_project()
    {
        await Scanned();
        await host.SetContext(null);
        async Task<string> Prompt(string? severity)
        {
            var result = await host.Client.GetPromptAsync("triage_security_findings",
                severity is null ? null : new Dictionary<string, object?> { ["severity"] = severity });
            return Assert.IsType<TextContentBlock>(Assert.Single(result.Messages).Content).Text;
        }
        var all = await Prompt(null);
        // The prompt counts the open findings it lists: one here, and none at critical severity.
        Assert.Contains("(1 of 1", all);
        Assert.Contains("/orders", all);
        Assert.Contains("(0 of 0", await Prompt("critical"));
        // An unknown severity is refused with an MCP error.
        await Assert.ThrowsAnyAsync<McpException>(() => Prompt("severe"));
    }

    [Fact]
    public async Task The_dashboard_answers_with_the_security_figures()
    {
        await Scanned();
        var org = await host.Send(new GetOrgPlatformHealthQuery(host.OrganizationId));
        // The only finding is High, so there is no critical count, and this project is the only
        // one scored.
        Assert.Equal((90, 0, 1), (org.Security.AvgScore, org.Security.TotalCritical, org.Security.ProjectCount));
        var projects = await host.Send(new GetProjectsHealthQuery(host.OrganizationId));
        Assert.Equal(90, projects.Single(p => p.ProjectId == Project).Factors.SecurityScore);
    }

    [Fact]
    public async Task Profiles_and_personas_are_made_read_changed_tested_and_deleted()
    {
        var scan = await Scanned();
        var org = host.OrganizationId;
        // An unknown environment fails before any profile is stored.
        await Assert.ThrowsAsync<NotFoundException>(() => CreateProfile(Guid.NewGuid(), scan.Spec, "Nowhere"));
        var profile = await CreateProfile(scan.Environment, scan.Spec, "Weekly");
        // Profile names are unique within a project.
        await Assert.ThrowsAsync<ConflictException>(() => CreateProfile(scan.Environment, scan.Spec, "Weekly"));
        var changed = await host.Send(new UpdateScanProfileCommand(org, Project, profile.Id, "Weekly", "Sundays", scan.Environment, scan.Spec,
            new Dictionary<string, bool> { ["broken-authentication"] = true }, new Dictionary<string, IReadOnlyList<string>>(), [],
            1, 0, 30, true, false, true, "0 3 * * 0", false, 1024, FuzzingIntensity.Low, host.UserId));
        Assert.Equal(("Sundays", "0 3 * * 0"), (changed.Description, changed.ScheduleCron));
        Assert.Equal("Sundays", (await host.Send(new GetScanProfileByIdQuery(org, Project, profile.Id))).Description);
        // The shared scan's Nightly profile plus Weekly.
        Assert.Equal(2, (await host.Send(new GetScanProfilesQuery(org, Project))).Count);
        await host.Send(new DeleteScanProfileCommand(org, Project, profile.Id, host.UserId));
        await Assert.ThrowsAsync<NotFoundException>(() => host.Send(new GetScanProfileByIdQuery(org, Project, profile.Id)));

        await Assert.ThrowsAsync<ValidationException>(() => host.Send(new CreatePersonaCommand(org, Project, "Reader", null, "not json", host.UserId)));
        var persona = await host.Send(new CreatePersonaCommand(org, Project, "Reader", null, """{"type":"bearer","token":"reader-token"}""", host.UserId));
        // The stored token is masked in what comes back.
        Assert.DoesNotContain("reader-token", persona.MaskedAuthConfigJson);
        await host.Send(new UpdatePersonaCommand(org, Project, persona.Id, "Reader", "reads", """{"type":"bearer","token":"new-token"}""", host.UserId));
        Assert.Equal("reads", (await host.Send(new GetPersonaByIdQuery(org, Project, persona.Id))).Description);
        Assert.Single(await host.Send(new GetPersonasQuery(org, Project)));

        host.Target.Handle = Guarded;
        // A path without a leading slash is rejected.
        await Assert.ThrowsAsync<ValidationException>(() => host.Send(new TestPersonaCommand(org, Project, persona.Id, scan.Environment, "users/1")));
        var probe = await host.Send(new TestPersonaCommand(org, Project, persona.Id, scan.Environment, "/users/7"));
        Assert.True(probe.Success, probe.ToString());
        // The probe sends the updated token, not the one the persona was created with.
        Assert.Contains(host.Target.Requests, r => r.PathAndQuery == "/users/7" && r.Headers["Authorization"] == "Bearer new-token");
        // Same port as the target, but given as a loopback address; the probe must fail with a
        // message and send nothing there.
        var loopback = await Id("create_environment", new() { ["name"] = "Loopback", ["type"] = "custom", ["baseUrl"] = $"http://127.0.0.1:{host.Target.Port}" });
        var refused = await host.Send(new TestPersonaCommand(org, Project, persona.Id, loopback, "/users/8"));
        // Both must hold: no success, and an error message present.
        Assert.False(refused.Success || refused.ErrorMessage is null, refused.ToString());
        Assert.DoesNotContain(host.Target.Requests, r => r.PathAndQuery == "/users/8");
        await host.Send(new DeletePersonaCommand(org, Project, persona.Id, host.UserId));
        Assert.Empty(await host.Send(new GetPersonasQuery(org, Project)));
    }

    [Fact]
    public async Task Scan_runs_are_listed_and_a_queued_one_is_cancelled_once()
    {
        var scan = await Scanned();
        var org = host.OrganizationId;
        // Page 0 is rejected.
        await Assert.ThrowsAsync<ValidationException>(() => host.Send(new GetScanRunsQuery(org, Project, null, null, Page: 0)));
        Assert.Contains((await host.Send(new GetScanRunsQuery(org, Project, scan.Profile, ScanStatus.Completed))).Items, r => r.Id == scan.Run.Id);

        // Each target request now waits a second, so the new run is still unfinished when the
        // cancel arrives.
        host.Target.Handle = async context => { await Task.Delay(1000); await Guarded(context); };
        var queued = await host.Send(new EnqueueScanRunCommand(org, Project, scan.Profile, host.UserId));
        // A profile takes only one active run at a time.
        await Assert.ThrowsAsync<ConflictException>(() => host.Send(new EnqueueScanRunCommand(org, Project, scan.Profile, host.UserId)));
        await host.Send(new CancelScanRunCommand(org, Project, queued.Id, host.UserId));
        Assert.Equal(ScanStatus.Cancelled, (await Finished(queued.Id)).Status);
        // A run that is already cancelled cannot be cancelled again.
        await Assert.ThrowsAsync<ConflictException>(() => host.Send(new CancelScanRunCommand(org, Project, queued.Id, host.UserId)));
        // Restores the plain handler for the tests that follow on this host.
        host.Target.Handle = Guarded;
    }

    [Fact]
    public async Task Findings_are_triaged_explained_exported_and_scored()
    {
        await Scanned();
        var org = host.OrganizationId;
        var finding = (await Findings()).Items.Single();
        Assert.Contains("\"credentialsSent\":false", (await host.Send(new GetFindingDetailQuery(org, Project, finding.Id))).EvidenceJson);
        var remediation = await host.Send(new GetFindingRemediationQuery(org, Project, finding.Id, host.UserId));
        Assert.Equal(("AUTH-001", RemediationSource.Static), (remediation.GuidanceId, remediation.Source));
        Assert.Contains("GET /orders", remediation.Content);
        Assert.Contains("\"ruleId\": \"AUTH-001\"", await host.Send(new ExportFindingsSarifQuery(org, Project, FindingStatus.Open)));
        Assert.Equal("AUTH-001", Assert.Single(await host.Send(new ListGuidanceQuery())).Id);
        await Assert.ThrowsAsync<NotFoundException>(() => host.Send(new GetGuidanceByIdQuery("NOPE-001")));

        // Accepting a risk needs a non-blank reason; a single space is not enough.
        await Assert.ThrowsAsync<ValidationException>(() => host.Send(new UpdateFindingStatusCommand(org, Project, finding.Id, FindingStatus.AcceptedRisk, null, " ", host.UserId)));
        var fixedFinding = await host.Send(new UpdateFindingStatusCommand(org, Project, finding.Id, FindingStatus.Fixed, null, "auth added", host.UserId));
        Assert.NotNull(fixedFinding.ResolvedAt);
        Assert.Equal((100, true), await Score());
        // A fixed finding cannot go back to InProgress.
        await Assert.ThrowsAsync<ConflictException>(() => host.Send(new UpdateFindingStatusCommand(org, Project, finding.Id, FindingStatus.InProgress, null, "", host.UserId)));

        var missing = Guid.NewGuid();
        // An unknown id is reported among the failures instead of failing the whole batch;
        // reopening the finding keeps the shared scan's finding Open for the other tests.
        var bulk = await host.Send(new BulkUpdateFindingStatusCommand(org, Project, [finding.Id, missing], FindingStatus.Open, null, null, host.UserId));
        Assert.Equal(1, bulk.UpdatedCount);
        Assert.Equal(missing, Assert.Single(bulk.Failures).FindingId);
        Assert.Equal((90, true), await Score());

        // The trend needs at least one day.
        await Assert.ThrowsAsync<ValidationException>(() => host.Send(new GetSecurityTrendQuery(org, Project, 0)));
        var trend = (await host.Send(new GetSecurityTrendQuery(org, Project, 7))).Points;
        // Seven points, one per day, ending with today's scan; the first day comes before any
        // scan.
        Assert.Equal((7, 90, true), (trend.Count, trend[^1].Score, trend[^1].HasScan));
        Assert.False(trend[0].HasScan);
    }

    [Fact]
    public async Task The_security_tools_show_the_finding_with_its_evidence_and_a_false_positive_moves_the_score()
    {
        await Scanned();
        await host.SetContext(null);
        async Task<System.Text.Json.JsonElement> Ok(string tool, Dictionary<string, object?> args)
        {
            var (json, isError) = await host.Call(tool, args);
            Assert.False(isError, json.ToString());
            return json;
        }
        var listed = Assert.Single((await Ok("get_security_findings", new())).GetProperty("items").EnumerateArray());
        var id = listed.GetProperty("id").GetString()!;
        var detail = await Ok("get_security_findings", new() { ["findingId"] = id });
        Assert.Contains("\"credentialsSent\":false", detail.GetProperty("evidence").GetString());
        Assert.EndsWith("/orders'", detail.GetProperty("finding").GetProperty("reproductionCurl").GetString());

        // Finding ids are passed as one comma-separated string.
        var marked = await Ok("update_finding_status", new() { ["findingIds"] = id, ["status"] = "falsePositive" });
        Assert.Equal("falsePositive", marked.GetProperty("finding").GetProperty("status").GetString());
        // A false positive cannot be marked fixed; the tool reports this as an error result.
        Assert.True((await host.Call("update_finding_status", new() { ["findingIds"] = id, ["status"] = "fixed" })).IsError);
        var score = await Ok("get_security_score", new() { ["trendDays"] = 30 });
        // The trend has one point per requested day: 30 here.
        Assert.Equal((100, 30), (score.GetProperty("current").GetProperty("score").GetInt32(), score.GetProperty("trend").GetArrayLength()));

        var missing = Guid.NewGuid().ToString();
        // Reopening puts the finding back to Open for the other tests on this host; the unknown id
        // is returned as skipped.
        var reopened = await Ok("update_finding_status", new() { ["findingIds"] = $"{id},{missing}", ["status"] = "open" });
        Assert.Equal(1, reopened.GetProperty("updatedCount").GetInt32());
        Assert.Equal(missing, Assert.Single(reopened.GetProperty("skipped").EnumerateArray()).GetProperty("findingId").GetString());
    }

    private async Task<(int, bool)> Score()
    {
        var score = await host.Send(new GetSecurityScoreQuery(host.OrganizationId, Project));
        return (score.Score, score.HasBeenScanned);
    }
}
