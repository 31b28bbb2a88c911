using Hangfire;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Documentation.Infrastructure.Data;
using Qualetro.Modules.MockServer.Infrastructure.Data;
using Qualetro.Modules.MockServer.Infrastructure.Services;
using Qualetro.Modules.Projects.Application.Commands.UpdateEnvironment;
using Qualetro.Modules.ApiDesign.Domain.Enums;
using Xunit;
using static Qualetro.Tests.VersionSchedulersTests;

namespace Qualetro.Tests;

/// <summary>
/// What a publish, a promotion, a deprecation, a draft change and an endpoint's deletion set going,
/// through the program on data made by the tools: 008's docs release, 015's mock rule handlers and
/// live-draft cache, 017's test reviews and drift report, 019's orphaned-monitor warning. (008's
/// snapshot auto-sync on publish is tested in DocumentationPublishTests.)
/// </summary>
[Collection(ProgramHost.Collection)]
public class PublishEffectsTests(ProgramHost host)
{
    private static readonly string Spec = VersionToolsTests.Users.Replace("title: Versioned", "title: Jobs");

    private async Task<string> MockServer()
    {
        var (existing, isError) = await host.Call("get_mock_server");
        if (!isError && existing.TryGetProperty("id", out var id)) return id.GetString()!;
        return (await Ok(host, "create_mock_server", new() { ["name"] = "Effects Mock" })).GetProperty("id").GetString()!;
    }

    private async Task<List<(bool Stale, long Version)>> Rules(string specId)
    {
        using var scope = host.Services.CreateScope();
        var spec = await scope.ServiceProvider.GetRequiredService<ApiDesignDbContext>().ApiSpecifications.IgnoreQueryFilters().SingleAsync(s => s.PublicId == Guid.Parse(specId));
        var versions = await scope.ServiceProvider.GetRequiredService<ApiDesignDbContext>().SpecVersions.IgnoreQueryFilters().Where(v => v.ApiSpecificationId == spec.Id).Select(v => v.Id).ToListAsync();
        return (await scope.ServiceProvider.GetRequiredService<MockServerDbContext>().MockRules.IgnoreQueryFilters()
            .Where(r => !r.IsDeleted && r.SourceSpecVersionId != null && versions.Contains(r.SourceSpecVersionId.Value))
            .Select(r => new { r.IsStale, r.SourceSpecVersionId }).ToListAsync()).Select(r => (r.IsStale, r.SourceSpecVersionId!.Value)).ToList();
    }

    private async Task<long> VersionId(string versionId)
    {
        using var scope = host.Services.CreateScope();
        return (await scope.ServiceProvider.GetRequiredService<ApiDesignDbContext>().SpecVersions.IgnoreQueryFilters().SingleAsync(v => v.PublicId == Guid.Parse(versionId))).Id;
    }

    /// <summary>Waits up to 2 minutes: two jobs that change the same rules at once make the later one
    /// retry after 15 to 45 s, and the retry waits for a poll of the job queue.</summary>
    private async Task UntilRules(string specId, Func<List<(bool Stale, long Version)>, bool> done)
    {
        for (var i = 0; i < 600 && !done(await Rules(specId)); i++) await Task.Delay(200);
        Assert.True(done(await Rules(specId)), host.Log);
    }

    [Fact]
    public async Task Publishing_a_successor_and_deprecating_a_version_mark_their_mock_rules_stale() => await WithSpec(host, async (specId, v1) =>
    {
        var mock = await MockServer();
        try
        {
            await Ok(host, "update_deprecation_policy", new() { ["requireApproval"] = false });
            await Ok(host, "generate_rules_from_spec", new() { ["specId"] = specId, ["versionId"] = v1 });
            await Ok(host, "publish_version", new() { ["specId"] = specId, ["versionId"] = v1 });
            var v2 = (await Ok(host, "create_version", new() { ["specId"] = specId, ["versionNumber"] = "2.0.0" })).GetProperty("id").GetString()!;
            var (first, second) = (await VersionId(v1), await VersionId(v2));
            Assert.Contains((false, first), await Rules(specId));

            await Ok(host, "publish_version", new() { ["specId"] = specId, ["versionId"] = v2 });
            await UntilRules(specId, rules => rules.Where(r => r.Version == first).All(r => r.Stale));

            await Ok(host, "generate_rules_from_spec", new() { ["specId"] = specId, ["versionId"] = v2 });
            Assert.Contains((false, second), await Rules(specId));
            await Ok(host, "manage_version_status", new() { ["specId"] = specId, ["versionId"] = v2, ["action"] = "deprecate" });
            await UntilRules(specId, rules => rules.Any(r => r.Version == second) && rules.Where(r => r.Version == second).All(r => r.Stale));
        }
        finally { await host.Call("delete_mock_server", new() { ["mockServerId"] = mock }); }
    }, Spec);

    [Fact]
    public async Task Publishing_a_first_version_freezes_its_mock_rules_on_the_schema_it_publishes() => await WithSpec(host, async (specId, v1) =>
    {
        var mock = await MockServer();
        try
        {
            var rule = Guid.Parse((await Ok(host, "generate_rules_from_spec", new() { ["specId"] = specId, ["versionId"] = v1 })).GetProperty("createdRules")[0].GetProperty("id").GetString()!);
            var schema = (await Ok(host, "list_schemas", new() { ["specId"] = specId, ["versionId"] = v1 })).GetProperty("items")[0].GetProperty("id").GetString();
            var rowVersion = (await Ok(host, "get_schema", new() { ["specId"] = specId, ["schemaId"] = schema })).GetProperty("rowVersion").GetString();
            await Ok(host, "update_schema", new()
            {
                ["specId"] = specId, ["versionId"] = v1, ["schemaId"] = schema, ["rowVersion"] = rowVersion,
                ["jsonSchema"] = """{"type":"object","properties":{"id":{"type":"string"},"nickname":{"type":"string"}}}""",
            });
            await Ok(host, "publish_version", new() { ["specId"] = specId, ["versionId"] = v1 });

            async Task<string?> Body()
            {
                using var scope = host.Services.CreateScope();
                return (await scope.ServiceProvider.GetRequiredService<MockServerDbContext>().MockRules.IgnoreQueryFilters().SingleAsync(r => r.PublicId == rule)).ResponseBody;
            }
            for (var i = 0; i < 100 && (await Body())?.Contains("nickname") != true; i++) await Task.Delay(200);
            Assert.Contains("nickname", await Body());
        }
        finally { await host.Call("delete_mock_server", new() { ["mockServerId"] = mock }); }
    });

    [Fact]
    public async Task A_draft_change_queues_reviews_for_the_endpoints_mock_rule_and_linked_test_and_drops_the_versions_live_mock_projections() => await WithSpec(host, async (specId, v1) =>
    {
        var mock = await MockServer();
        var suite = (await Ok(host, "create_test_suite", new() { ["name"] = "Effects " + Guid.NewGuid().ToString("N")[..8] })).GetProperty("id").GetString()!;
        try
        {
            await Ok(host, "generate_rules_from_spec", new() { ["specId"] = specId, ["versionId"] = v1 });
            var endpoint = (await Ok(host, "list_endpoints", new() { ["specId"] = specId, ["versionId"] = v1 })).GetProperty("endpoints")[0].GetProperty("id").GetString()!;
            var testCase = (await Ok(host, "create_test_case", new() { ["testSuiteId"] = suite, ["name"] = "Lists users" })).GetProperty("id").GetString()!;
            await Ok(host, "link_endpoint", new() { ["testCaseId"] = testCase, ["endpointId"] = endpoint });

            var cache = host.Services.GetRequiredService<ILiveDraftProjectionCache>();
            var version = await VersionId(v1);
            cache.SetLive(-1, version, new LiveDraftProjection("{}", false));
            cache.SetLive(-2, -2, new LiveDraftProjection("{}", false));

            var rowVersion = (await Ok(host, "get_endpoint", new() { ["specId"] = specId, ["endpointId"] = endpoint })).GetProperty("rowVersion").GetString();
            await Ok(host, "update_endpoint", new() { ["specId"] = specId, ["versionId"] = v1, ["endpointId"] = endpoint, ["path"] = "/members", ["method"] = "get", ["rowVersion"] = rowVersion });
            var reviews = (await Ok(host, "list_artifact_sync_reviews")).GetProperty("items").EnumerateArray().ToList();
            Assert.Contains(reviews, r => r.GetProperty("artifactId").GetString() == testCase);
            Assert.Contains(reviews, r => r.GetProperty("surface").ToString() is "mockRule" or "MockRule" or "0");
            Assert.Null(cache.Get(-1));
            Assert.NotNull(cache.Get(-2));
        }
        finally
        {
            await host.Call("delete_test_suite", new() { ["testSuiteId"] = suite });
            await host.Call("delete_mock_server", new() { ["mockServerId"] = mock });
        }
    }, Spec);

    [Fact]
    public async Task Deleting_a_monitored_endpoint_warns_of_its_orphaned_monitor() => await WithSpec(host, async (specId, v1) =>
    {
        var env = (await Ok(host, "create_environment", new() { ["name"] = "Orphans " + Guid.NewGuid().ToString("N")[..8], ["type"] = "custom", ["baseUrl"] = TargetApi.Url })).GetProperty("id").GetString()!;
        try
        {
            var endpoint = (await Ok(host, "list_endpoints", new() { ["specId"] = specId, ["versionId"] = v1 })).GetProperty("endpoints")[0].GetProperty("id").GetString()!;
            var created = await Ok(host, "generate_monitors_from_spec", new() { ["action"] = "create", ["specId"] = specId, ["specVersionId"] = v1, ["environmentId"] = env, ["endpoints"] = $$"""[{"endpointPublicId":"{{endpoint}}"}]""" });
            Assert.Equal(1, created.GetProperty("created").GetInt32());

            await Ok(host, "delete_endpoint", new() { ["specId"] = specId, ["versionId"] = v1, ["endpointId"] = endpoint });
            await FannedOut("monitor.endpoint_orphaned");
        }
        finally { await host.Call("delete_environment", new() { ["environmentId"] = env }); }
    }, Spec);

    /// <summary>In a project of its own: the docs release publishes a version of the project's documentation.</summary>
    [Fact]
    public async Task Promoting_into_the_docs_and_mock_source_environment_releases_the_docs_and_repoints_the_mock_rules()
    {
        host.PutOnPaidPlan(Qualetro.Modules.Billing.Domain.Enums.PlanTier.Pro);
        var project = (await Ok(host, "create_project", new() { ["name"] = "Release " + Guid.NewGuid().ToString("N")[..8] })).GetProperty("id").GetString()!;
        await host.SetContext(project);
        try { await WithSpec(host, (specId, v1) => Promote(project, specId, v1), Spec); }
        finally
        {
            await host.SetContext(null);
            await host.Call("delete_project", new() { ["projectId"] = project });
        }
    }

    private async Task Promote(string project, string specId, string v1)
    {
        var mock = await MockServer();
        var env = (await Ok(host, "create_environment", new() { ["name"] = "Release " + Guid.NewGuid().ToString("N")[..8], ["type"] = "custom" })).GetProperty("id").GetString()!;
        try
        {
            await host.Send(new UpdateEnvironmentCommand(Guid.Parse(project), Guid.Parse(env), null, null, null, host.UserId, FreezesVersion: true, IsDocsSource: true, IsMockSource: true));
            await Ok(host, "generate_rules_from_spec", new() { ["specId"] = specId, ["versionId"] = v1 });
            await Ok(host, "publish_version", new() { ["specId"] = specId, ["versionId"] = v1 });
            var v2 = (await Ok(host, "create_version", new() { ["specId"] = specId, ["versionNumber"] = "1.1.0" })).GetProperty("id").GetString()!;
            Assert.True((await Ok(host, "promote_version", new() { ["specId"] = specId, ["versionId"] = v2, ["environmentId"] = env })).GetProperty("frozeVersion").GetBoolean());

            var second = await VersionId(v2);
            await UntilRules(specId, rules => rules.Count > 0 && rules.All(r => r.Version == second));
            long spec;
            using (var scope = host.Services.CreateScope())
                spec = (await scope.ServiceProvider.GetRequiredService<ApiDesignDbContext>().ApiSpecifications.IgnoreQueryFilters().SingleAsync(x => x.PublicId == Guid.Parse(specId))).Id;
            for (var i = 0; i < 100 && !await Released(spec, second); i++) await Task.Delay(200);
            Assert.True(await Released(spec, second), host.Log);
        }
        finally
        {
            await host.Call("delete_environment", new() { ["environmentId"] = env });
            await host.Call("delete_mock_server", new() { ["mockServerId"] = mock });
        }
    }

    private async Task<bool> Released(long specId, long versionId)
    {
        using var scope = host.Services.CreateScope();
        return await scope.ServiceProvider.GetRequiredService<DocumentationDbContext>().ApiSpecSnapshots.IgnoreQueryFilters()
            .AnyAsync(s => s.SourceSpecId == specId && s.SourceVersionId == versionId && !s.IsDeleted);
    }

    /// <summary>Waits for the notifications' fan-out job of an event of <paramref name="eventType"/>:
    /// the warning goes to the organization's other members (the actor is left out). The drift job
    /// waits for a poll of the SQLite job queue (every 15 s), a slow machine for more than one. A
    /// fan-out job that failed once is counted while it waits for its retry.</summary>
    private async Task FannedOut(string eventType)
    {
        var jobs = host.Services.GetRequiredService<JobStorage>().GetMonitoringApi();
        bool Found() => jobs.SucceededJobs(0, 5000).Select(j => j.Value.Job).Concat(jobs.ProcessingJobs(0, 100).Select(j => j.Value.Job))
            .Concat(jobs.EnqueuedJobs("default", 0, 1000).Select(j => j.Value.Job)).Concat(jobs.ScheduledJobs(0, 1000).Select(j => j.Value.Job))
            .Any(j => j?.Args.Any(a => a?.ToString()?.Contains($"\"{eventType}\"") == true) == true);
        var found = false; // kept from the loop: a job moving between two lists while they are read is missed by that one read
        for (var i = 0; i < 450 && !(found = Found()); i++) await Task.Delay(200);
        Assert.True(found, host.Log);
    }

    [Fact]
    public async Task Publishing_a_version_that_moved_the_endpoint_a_test_was_linked_with_reports_its_drift() => await WithSpec(host, async (specId, v1) =>
    {
        var suite = (await Ok(host, "create_test_suite", new() { ["name"] = "Drift " + Guid.NewGuid().ToString("N")[..8] })).GetProperty("id").GetString()!;
        try
        {
            var endpoint = (await Ok(host, "list_endpoints", new() { ["specId"] = specId, ["versionId"] = v1 })).GetProperty("endpoints")[0].GetProperty("id").GetString()!;
            var testCase = (await Ok(host, "create_test_case", new() { ["testSuiteId"] = suite, ["name"] = "Pages users" })).GetProperty("id").GetString()!;
            await Ok(host, "link_endpoint", new() { ["testCaseId"] = testCase, ["endpointId"] = endpoint });
            await Ok(host, "publish_version", new() { ["specId"] = specId, ["versionId"] = v1 });
            var v2 = (await Ok(host, "create_version", new() { ["specId"] = specId, ["versionNumber"] = "2.0.0" })).GetProperty("id").GetString()!;
            var users = (await Ok(host, "list_endpoints", new() { ["specId"] = specId, ["versionId"] = v2 })).GetProperty("endpoints")[0].GetProperty("id").GetString();
            var rowVersion = (await Ok(host, "get_endpoint", new() { ["specId"] = specId, ["endpointId"] = users })).GetProperty("rowVersion").GetString();
            await Ok(host, "update_endpoint", new() { ["specId"] = specId, ["versionId"] = v2, ["endpointId"] = users, ["path"] = "/members", ["method"] = "get", ["rowVersion"] = rowVersion });
            await Ok(host, "publish_version", new() { ["specId"] = specId, ["versionId"] = v2 });
            await FannedOut("schema_drift.detected");
        }
        finally { await host.Call("delete_test_suite", new() { ["testSuiteId"] = suite }); }
    }, Spec);
}
