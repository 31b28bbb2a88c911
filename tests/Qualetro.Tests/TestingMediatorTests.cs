using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Qualetro.Mcp.Cli.Hosting;
using Qualetro.Modules.Testing.Application.Commands.ProxyRequest;
using Qualetro.Modules.Testing.Application.Queries.GetSharedReportByToken;
using Qualetro.Modules.Testing.Application.Queries.GetTestSuiteStats;
using Qualetro.Modules.Testing.Domain.Entities;
using Qualetro.Modules.Testing.Domain.Events;
using Qualetro.Modules.Testing.Infrastructure.Data;
using Xunit;

namespace Qualetro.Tests;

/// <summary>
/// Testing requests that no tool sends, through the program's mediator, and the handler of a
/// completed test run's event, published through the program's host.
/// </summary>
[Collection(ProgramHost.Collection)]
public class TestingMediatorTests(ProgramHost host)
{
    /// <summary>
    /// The proxy (Try It) builds its own guarded handler outside the client factory, so the host's
    /// routing of target.test does not reach it: its refusals are what can be seen here.
    /// </summary>
    [Fact]
    public async Task The_proxy_refuses_a_loopback_address_and_a_url_that_is_not_http()
    {
        // Both commands are built alike and differ only in the URL.
        ProxyRequestCommand Proxy(string url) => new(host.OrganizationId, Guid.Parse(host.ProjectId), url, "GET", new() { ["X-Echo"] = "hello" }, null, 5, host.UserId);
        // The loopback address carries the target's real port, so a refusal here comes from the
        // guard and not from an unreachable host.
        Assert.Contains("internal network", (await host.Send(Proxy($"http://127.0.0.1:{host.Target.Port}/proxy"))).Error);
        Assert.Contains("Only HTTP and HTTPS", (await host.Send(Proxy("ftp://example.com/file"))).Error);
        // Nothing reached the target, so both URLs were refused before any request went out.
        lock (host.Target.Requests) Assert.DoesNotContain(host.Target.Requests, r => r.PathAndQuery == "/proxy");
    }

    [Fact]
    public async Task A_shared_report_is_read_by_its_token_until_it_is_revoked()
    {
        host.Target.Handle = context => context.Response.WriteAsJsonAsync(new { ok = true });
        var suiteId = await host.NewSuite();
        await host.NewCase(suiteId, "get", "/shared");
        var runId = (await host.Ok("run_test_suite", new() { ["testSuiteId"] = suiteId, ["environmentId"] = await host.TargetEnvironment() })).Id("testRunId");
        var report = (await host.Ok("manage_shared_report", new() { ["action"] = "create", ["testRunId"] = runId, ["accessLevel"] = "public" })).GetProperty("report");
        // The token is the last piece after a '/' or '=', so this works whether the share URL
        // carries it as a path segment or as a query value.
        var token = report.GetProperty("shareUrl").GetString()!.Split('/', '=').Last();

        var view = await host.Send(new GetSharedReportByTokenQuery(token));
        Assert.Equal(Guid.Parse(runId), view.Report.Id);
        await host.Ok("manage_shared_report", new() { ["action"] = "revoke", ["sharedReportId"] = report.Id() });
        // After the report is revoked, any exception from the query is accepted.
        await Assert.ThrowsAnyAsync<Exception>(() => host.Send(new GetSharedReportByTokenQuery(token)));
    }

    [Fact]
    public async Task A_suites_stats_for_an_environment_count_only_that_environments_runs()
    {
        host.Target.Handle = context => context.Response.WriteAsJsonAsync(new { ok = true });
        var suiteId = await host.NewSuite();
        await host.NewCase(suiteId, "get", "/stats");
        var ranIn = await host.TargetEnvironment();
        // No run ever happens in this environment, so its count of 0 shows that the stats are
        // filtered by environment.
        var other = await host.TargetEnvironment();
        await host.Ok("run_test_suite", new() { ["testSuiteId"] = suiteId, ["environmentId"] = ranIn });

        GetTestSuiteStatsQuery Stats(string environmentId) => new(host.OrganizationId, Guid.Parse(suiteId), Guid.Parse(environmentId));
        Assert.Equal(1, (await host.Send(Stats(ranIn))).TotalRuns);
        Assert.Equal(0, (await host.Send(Stats(other))).TotalRuns);
    }

    [Fact]
    public async Task A_failed_runs_event_is_turned_into_an_in_app_notification()
    {
        // The 500 makes the status assertion fail, so the recorded run has failed.
        host.Target.Handle = context => { context.Response.StatusCode = 500; return Task.CompletedTask; };
        var suiteId = await host.NewSuite();
        await host.NewCase(suiteId, "get", "/failing", assertions: """[{"type":"status","operator":"eq","expectedValue":"200"}]""");
        var runId = Guid.Parse((await host.Ok("run_test_suite", new() { ["testSuiteId"] = suiteId, ["environmentId"] = await host.TargetEnvironment() })).Id("testRunId"));

        // The event is published outside any tool call, so the host's principal is signed in
        // first.
        DirectModeCaller.SignIn(host.Services, host.Principal);
        TestRunCompletedEvent completed;
        using (var scope = host.Services.CreateScope())
        {
            var run = await scope.ServiceProvider.GetRequiredService<TestingDbContext>().TestRuns.Include(r => r.TestSuite).SingleAsync(r => r.PublicId == runId);
            // A unique suite name lets the notification list be searched for this event alone.
            completed = new TestRunCompletedEvent(run.Id, run.PublicId, run.TestSuiteId, run.TestSuite.PublicId, "Published " + Guid.NewGuid().ToString("N")[..8],
                run.TestSuite.ProjectId, TestRunStatus.Failed, 1, 0, 1, 10, run.StartedAt, DateTime.UtcNow);
        }
        await host.Publish(completed);

        // The handler runs in the background, so the list is polled up to 50 times at 200 ms
        // apart, about 10 seconds, before failing.
        for (var attempt = 0; attempt < 50; attempt++)
        {
            if ((await host.Ok("list_notifications", new() { ["take"] = 100 })).ToString().Contains(completed.TestSuiteName)) return;
            await Task.Delay(200);
        }
        Assert.Fail("No notification of " + completed.TestSuiteName + "\n" + host.Log);
    }
}
