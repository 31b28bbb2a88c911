using Qualetro.Modules.Dashboard.Application.Queries.GetDashboardActivities;
using Qualetro.Modules.Dashboard.Application.Queries.GetDashboardStats;
using Qualetro.Modules.Dashboard.Application.Queries.GetProjectDashboard;
using Qualetro.Modules.Dashboard.Application.Queries.GetSpecStaleArtifacts;
using Qualetro.Modules.Dashboard.Application.Queries.GetTestTrends;
using Qualetro.Modules.Dashboard.Application.Queries.GlobalSearch;
using Xunit;

namespace Qualetro.Tests;

/// <summary>Dashboard's requests that no tool sends, through the program's mediator, on data made by the tools.</summary>
[Collection(ProgramHost.Collection)]
public class DashboardRequestsTests(ProgramHost host)
{
    [Fact]
    public async Task Dashboard_reads_the_specs_tests_and_runs_of_the_organization()
    {
        var name = "Dashboard " + Guid.NewGuid().ToString("N")[..8];
        var (spec, _) = await host.Call("create_spec", new() { ["name"] = name, ["version"] = "1.0.0" });
        var specId = spec.GetProperty("specId").GetString()!;
        var (read, _) = await host.Call("get_spec", new() { ["specId"] = specId });
        await host.Call("create_endpoint", new() { ["specId"] = specId, ["versionId"] = read.GetProperty("versions")[0].GetProperty("id").GetString(), ["path"] = "/ping", ["method"] = "GET" });
        var (environment, _) = await host.Call("create_environment", new() { ["name"] = "Dashboard target", ["type"] = "custom", ["baseUrl"] = TargetApi.Url });
        var (suite, _) = await host.Call("create_test_suite", new() { ["name"] = name });
        var (testCase, _) = await host.Call("create_test_case_with_request", new()
        {
            ["testSuiteId"] = suite.GetProperty("id").GetString(), ["name"] = "Ping", ["method"] = "get", ["url"] = "/ping",
            ["assertions"] = """[{"type":"status","operator":"equals","expectedValue":"200"}]""",
        });
        await host.Call("run_test_suite", new() { ["testSuiteId"] = suite.GetProperty("id").GetString(), ["environmentId"] = environment.GetProperty("id").GetString() });
        var org = host.OrganizationId;
        var project = Guid.Parse(host.ProjectId);

        var stats = await host.Send(new GetDashboardStatsQuery(org));
        Assert.True(stats.TotalApiSpecs >= 1 && stats.TotalEndpoints >= 1 && stats.TotalTests >= 1, stats.ToString());
        var dashboard = await host.Send(new GetProjectDashboardQuery(org, project));
        Assert.True(dashboard.TotalEndpoints >= 1);
        Assert.NotEmpty(dashboard.RecentTestRuns);
        var trends = await host.Send(new GetTestTrendsQuery(org, "7d", project));
        Assert.True(trends.Sum(t => t.Passed) >= 1);
        var found = await host.Send(new GlobalSearchQuery(org, name));
        Assert.Contains(found.Items, i => i.Id == Guid.Parse(specId));
        var activities = await host.Send(new GetDashboardActivitiesQuery(org, 50, project));
        Assert.NotEmpty(activities.Items);
        var stale = await host.Send(new GetSpecStaleArtifactsQuery(org, project, Guid.Parse(specId)));
        Assert.Equal(0, stale.TotalStaleCount);

        await Assert.ThrowsAnyAsync<Exception>(() => host.Send(new GetProjectDashboardQuery(org, Guid.NewGuid())));
        await host.Call("delete_spec", new() { ["specId"] = specId });
        await host.Call("delete_environment", new() { ["environmentId"] = environment.GetProperty("id").GetString() });
    }
}
