using System.Text.Json;
using Qualetro.Modules.Dashboard.Application.Queries.GetDashboardActivities;
using Qualetro.Modules.Dashboard.Application.Queries.GetDashboardStats;
using Qualetro.Modules.Dashboard.Application.Queries.GetProjectDashboard;
using Qualetro.Modules.Dashboard.Application.Queries.GetSpecStaleArtifacts;
using Qualetro.Modules.Dashboard.Application.Queries.GetTestTrends;
using Qualetro.Modules.Dashboard.Application.Queries.GlobalSearch;
using Qualetro.Shared.Exceptions;
using Xunit;

namespace Qualetro.Tests;

/// <summary>Dashboard's requests that no tool sends, through the program's mediator, on data made by the tools.</summary>
[Collection(ProgramHost.Collection)]
public class DashboardRequestsTests(ProgramHost host)
{
    /// <summary>
    /// Calls a tool on the in-process program and fails the test with the tool's name and its reply
    /// whenever the reply is an error.
    /// </summary>
    private async Task<JsonElement> Ok(string tool, Dictionary<string, object?> args)
    {
        var (json, isError) = await host.Call(tool, args);
        Assert.False(isError, $"{tool}: {json}");
        return json;
    }

    [Fact]
    public async Task Dashboard_reads_the_specs_tests_and_runs_of_the_organization()
    {
        // The random eight-character suffix makes the name unique, so the global search below
        // matches this spec and not one left by another test.
        var name = "Dashboard " + Guid.NewGuid().ToString("N")[..8];
        var specId = (await Ok("create_spec", new() { ["name"] = name, ["version"] = "1.0.0" })).GetProperty("specId").GetString()!;
        var versionId = (await Ok("get_spec", new() { ["specId"] = specId })).GetProperty("versions")[0].GetProperty("id").GetString();
        await Ok("create_endpoint", new() { ["specId"] = specId, ["versionId"] = versionId, ["path"] = "/ping", ["method"] = "GET" });
        // Published and watched by no monitor, the endpoint is the spec's one stale artifact.
        await Ok("publish_version", new() { ["specId"] = specId, ["versionId"] = versionId });
        var environmentId = (await Ok("create_environment", new() { ["name"] = "Dashboard target", ["type"] = "custom", ["baseUrl"] = TargetApi.Url })).GetProperty("id").GetString();
        var suiteId = (await Ok("create_test_suite", new() { ["name"] = name })).GetProperty("id").GetString();
        await Ok("create_test_case_with_request", new()
        {
            ["testSuiteId"] = suiteId, ["name"] = "Ping", ["method"] = "get", ["url"] = "/ping",
            ["assertions"] = """[{"type":"status","operator":"equals","expectedValue":"200"}]""",
        });
        await Ok("run_test_suite", new() { ["testSuiteId"] = suiteId, ["environmentId"] = environmentId });
        var org = host.OrganizationId;
        var project = Guid.Parse(host.ProjectId);

        var stats = await host.Send(new GetDashboardStatsQuery(org));
        // Counts cover the whole organization, which other tests also fill, so only lower bounds
        // are asserted.
        Assert.True(stats.TotalApiSpecs >= 1 && stats.TotalEndpoints >= 1 && stats.TotalTests >= 1, stats.ToString());
        var dashboard = await host.Send(new GetProjectDashboardQuery(org, project));
        Assert.True(dashboard.TotalEndpoints >= 1);
        Assert.NotEmpty(dashboard.RecentTestRuns);
        // The run made above falls inside the 7d window, so at least one passed test must show in
        // the trends.
        var trends = await host.Send(new GetTestTrendsQuery(org, "7d", project));
        Assert.True(trends.Sum(t => t.Passed) >= 1);
        var found = await host.Send(new GlobalSearchQuery(org, name));
        Assert.Contains(found.Items, i => i.Id == Guid.Parse(specId));
        var activities = await host.Send(new GetDashboardActivitiesQuery(org, 50, project));
        Assert.NotEmpty(activities.Items);
        var stale = await host.Send(new GetSpecStaleArtifactsQuery(org, project, Guid.Parse(specId)));
        // The single monitoring group with a count of one is the unwatched published endpoint from
        // above.
        Assert.Equal((1, "monitoring"), (stale.TotalStaleCount, Assert.Single(stale.Groups).Surface));

        // A project Id made up here is refused with ForbiddenException.
        await Assert.ThrowsAsync<ForbiddenException>(() => host.Send(new GetProjectDashboardQuery(org, Guid.NewGuid())));
        await Ok("delete_spec", new() { ["specId"] = specId });
        await Ok("delete_environment", new() { ["environmentId"] = environmentId });
    }

    [Fact]
    public async Task A_snapshot_left_in_a_discarded_doc_version_leaves_the_stale_artifacts_of_its_spec_readable()
    {
        var specId = (await Ok("create_spec", new() { ["name"] = "Stale docs " + Guid.NewGuid().ToString("N")[..8], ["version"] = "1.0.0" })).GetProperty("specId").GetString()!;
        var specVersionId = (await Ok("get_spec", new() { ["specId"] = specId })).GetProperty("versions")[0].GetProperty("id").GetString();
        await Ok("create_endpoint", new() { ["specId"] = specId, ["versionId"] = specVersionId, ["path"] = "/users", ["method"] = "get" });
        await Ok("publish_version", new() { ["specId"] = specId, ["versionId"] = specVersionId });
        // The project's one documentation is shared with the portal tests, so only a version of it
        // is made here.
        var version = new Dictionary<string, object?> { ["documentationId"] = await new HostDocs(host).DocumentationId() };
        version["versionId"] = (await Ok("manage_doc_version", new(version) { ["action"] = "create" })).GetProperty("id").GetString();
        await Ok("manage_spec_snapshot", new(version) { ["action"] = "add", ["specId"] = specId });
        // The version is deleted with the snapshot still inside it. The stale query below must
        // still answer, and it reports no docs group.
        await Ok("manage_doc_version", new(version) { ["action"] = "delete" });

        var stale = await host.Send(new GetSpecStaleArtifactsQuery(host.OrganizationId, Guid.Parse(host.ProjectId), Guid.Parse(specId)));
        Assert.DoesNotContain(stale.Groups, g => g.Surface == "docs");
        await Ok("delete_spec", new() { ["specId"] = specId });
    }
}
