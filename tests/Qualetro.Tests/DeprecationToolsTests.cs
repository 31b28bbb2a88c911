using System.Text.Json;
using ModelContextProtocol.Protocol;
using Xunit;

namespace Qualetro.Tests;

/// <summary>
/// The tools of DeprecationTools and the prompt run_deprecation, through the one shared server, on
/// an imported spec whose version 1.0.0 is published. Each test sets the policy it needs first.
/// </summary>
[Collection(McpServerFixture.Collection)]
public class DeprecationToolsTests(McpServerFixture server)
{
    private static readonly string Sunset = DateTime.UtcNow.Date.AddDays(60).ToString("yyyy-MM-ddT00:00:00Z");

    private async Task<JsonElement> Ok(string tool, Dictionary<string, object?>? args = null)
    {
        var (json, isError) = await server.Call(tool, args);
        Assert.False(isError, $"{tool}: {json}\n{string.Join('\n', server.Stderr.TakeLast(30))}");
        return json;
    }

    private async Task<string> Error(string tool, Dictionary<string, object?>? args = null)
    {
        var (json, isError) = await server.Call(tool, args);
        Assert.True(isError, $"{tool}: {json}");
        return json.ToString();
    }

    /// <summary>Runs <paramref name="body"/> on a new spec with its published version and its endpoint, then deletes the spec.</summary>
    private async Task WithPublishedSpec(bool requireApproval, Func<string, string, string, Task> body)
    {
        await Ok("update_deprecation_policy", new() { ["minGracePeriodDays"] = 30, ["requireMigrationGuide"] = true, ["requireSuccessorLink"] = false, ["requireApproval"] = requireApproval });
        var specId = (await Ok("import_spec", new() { ["content"] = VersionToolsTests.Users.Replace("Versioned", "Deprecated " + Guid.NewGuid().ToString("N")) }))
            .GetProperty("specificationId").GetString()!;
        try
        {
            var versionId = (await Ok("get_spec", new() { ["specId"] = specId })).GetProperty("versions")[0].GetProperty("id").GetString()!;
            await Ok("publish_version", new() { ["specId"] = specId, ["versionId"] = versionId });
            var endpointId = (await Ok("list_endpoints", new() { ["specId"] = specId, ["versionId"] = versionId })).GetProperty("endpoints")[0].GetProperty("id").GetString()!;
            await body(specId, versionId, endpointId);
        }
        finally
        {
            await server.Call("delete_spec", new() { ["specId"] = specId });
        }
    }

    private async Task<string> Plan(string specId, string entityType, string entityId) =>
        (await Ok("manage_deprecation_plan", new()
        {
            ["specId"] = specId, ["action"] = "create", ["entityType"] = entityType, ["entityId"] = entityId,
            ["sunsetAt"] = Sunset, ["migrationGuide"] = "Use /v2/users",
        })).GetProperty("id").GetString()!;

    private async Task<JsonElement> GetPlan(string specId, string entityType, string entityId) =>
        (await Ok("get_deprecation_plan", new() { ["specId"] = specId, ["entityType"] = entityType, ["entityId"] = entityId, ["includeUsage"] = true })).GetProperty("plan");

    [Fact]
    public async Task The_deprecation_policy_is_read_and_changed_by_preset()
    {
        await Ok("update_deprecation_policy", new() { ["preset"] = "Strict" });
        var strict = (await Ok("get_deprecation_policy")).GetProperty("policy");
        await Ok("update_deprecation_policy", new() { ["preset"] = "relaxed" });
        var relaxed = (await Ok("get_deprecation_policy")).GetProperty("policy");
        Assert.True(strict.GetProperty("minGracePeriodDays").GetInt32() > relaxed.GetProperty("minGracePeriodDays").GetInt32(), $"{strict} {relaxed}");
        await Ok("update_deprecation_policy", new() { ["preset"] = "standard" });
        Assert.True((await Ok("get_deprecation_policy")).GetProperty("policy").GetProperty("requireApproval").GetBoolean());
        Assert.Contains("preset", await Error("update_deprecation_policy", new() { ["preset"] = "lenient" }));
    }

    [Fact]
    public async Task A_plan_that_needs_approval_waits_is_approved_listed_pushed_out_and_cancelled() => await WithPublishedSpec(true, async (specId, _, endpointId) =>
    {
        var planId = await Plan(specId, "endpoint", endpointId);
        Assert.Equal("pendingapproval", (await GetPlan(specId, "endpoint", endpointId)).GetProperty("phase").GetString(), ignoreCase: true);
        Assert.Contains("comment", await Error("review_deprecation_plan", new() { ["specId"] = specId, ["planId"] = planId, ["action"] = "reject" }));

        var approved = await Ok("review_deprecation_plan", new() { ["specId"] = specId, ["planId"] = planId, ["action"] = "approve" });
        Assert.Equal("announced", approved.GetProperty("phase").GetString(), ignoreCase: true);
        Assert.Contains((await Ok("list_deprecations")).GetProperty("items").EnumerateArray(), i => i.ToString().Contains(endpointId));

        var later = DateTime.UtcNow.Date.AddDays(90).ToString("yyyy-MM-ddT00:00:00Z");
        await Ok("manage_deprecation_plan", new() { ["specId"] = specId, ["action"] = "update", ["planId"] = planId, ["sunsetAt"] = later });
        Assert.StartsWith(later[..10], (await GetPlan(specId, "endpoint", endpointId)).GetProperty("sunsetAt").GetString());
        await Ok("manage_deprecation_plan", new() { ["specId"] = specId, ["action"] = "cancel", ["planId"] = planId });
        Assert.DoesNotContain((await Ok("list_deprecations")).GetProperty("items").EnumerateArray(), i => i.ToString().Contains(endpointId));
        Assert.Contains("entityType", await Error("manage_deprecation_plan", new() { ["specId"] = specId, ["action"] = "create", ["entityType"] = "schema", ["entityId"] = endpointId, ["sunsetAt"] = Sunset }));
    });

    [Fact]
    public async Task A_second_plan_for_an_endpoint_whose_plan_awaits_approval_is_refused() => await WithPublishedSpec(true, async (specId, _, endpointId) =>
    {
        await Plan(specId, "endpoint", endpointId);
        Assert.Contains("already exists", await Error("manage_deprecation_plan", new()
        {
            ["specId"] = specId, ["action"] = "create", ["entityType"] = "endpoint", ["entityId"] = endpointId,
            ["sunsetAt"] = Sunset, ["migrationGuide"] = "Use /v2/users",
        }));
    });

    [Fact]
    public async Task A_rejected_plan_leaves_the_endpoint_alone_and_a_later_plan_is_shown_instead() => await WithPublishedSpec(true, async (specId, _, endpointId) =>
    {
        var planId = await Plan(specId, "endpoint", endpointId);
        await Ok("review_deprecation_plan", new() { ["specId"] = specId, ["planId"] = planId, ["action"] = "reject", ["comment"] = "Still needed" });
        var plan = await GetPlan(specId, "endpoint", endpointId);
        Assert.Equal(("rejected", "Still needed"), (plan.GetProperty("phase").GetString()!.ToLowerInvariant(), plan.GetProperty("rejectionComment").GetString()));
        var later = await Plan(specId, "endpoint", endpointId);
        Assert.Equal(later, (await GetPlan(specId, "endpoint", endpointId)).GetProperty("id").GetString());
    });

    [Fact]
    public async Task A_version_deprecated_without_approval_is_listed_with_the_plan_sunset_retired_its_sunset_set_and_its_dependents_notified() => await WithPublishedSpec(false, async (specId, versionId, _) =>
    {
        var planId = await Plan(specId, "specVersion", versionId);
        Assert.Equal("deprecated", (await Ok("get_version", new() { ["specId"] = specId, ["versionId"] = versionId })).GetProperty("status").GetString(), ignoreCase: true);
        var row = (await Ok("list_deprecations")).GetProperty("items").EnumerateArray().Single(i => i.ToString().Contains(versionId));
        Assert.StartsWith(Sunset[..10], row.GetProperty("sunsetAt").GetString());
        Assert.InRange(row.GetProperty("daysUntilSunset").GetInt32(), 59, 60);
        await Ok("retire_deprecation", new() { ["specId"] = specId, ["planId"] = planId });
        Assert.Equal(JsonValueKind.Null, (await GetPlan(specId, "specVersion", versionId)).ValueKind);
        Assert.Contains("already retired", await Error("retire_deprecation", new() { ["specId"] = specId, ["planId"] = planId }));

        await Ok("set_version_sunset", new() { ["specId"] = specId, ["versionId"] = versionId, ["sunsetAt"] = Sunset });
        Assert.StartsWith(Sunset[..10], (await Ok("get_version", new() { ["specId"] = specId, ["versionId"] = versionId })).GetProperty("sunsetAt").GetString());
        await Ok("set_version_sunset", new() { ["specId"] = specId, ["versionId"] = versionId });
        Assert.Equal(JsonValueKind.Null, (await Ok("get_version", new() { ["specId"] = specId, ["versionId"] = versionId })).GetProperty("sunsetAt").ValueKind);
        Assert.Equal("1.0.0", (await Ok("notify_dependent_owners", new() { ["specId"] = specId, ["versionId"] = versionId })).GetProperty("versionNumber").GetString());
    });

    [Fact]
    public async Task Run_deprecation_prompt_embeds_what_is_deprecated() => await WithPublishedSpec(false, async (specId, _, endpointId) =>
    {
        await Plan(specId, "endpoint", endpointId);
        var result = await server.Client.GetPromptAsync("run_deprecation");
        Assert.Contains(endpointId, Assert.IsType<TextContentBlock>(Assert.Single(result.Messages).Content).Text);
    });
}
