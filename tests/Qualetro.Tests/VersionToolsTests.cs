using System.Text.Json;
using ModelContextProtocol.Protocol;
using Xunit;

namespace Qualetro.Tests;

/// <summary>
/// The tools of VersionTools and the prompt migrate_version, through the one shared server. Every
/// test works on its own imported spec (one version 1.0.0, GET /users with a query parameter) and
/// deletes it.
/// </summary>
[Collection(McpServerFixture.Collection)]
public class VersionToolsTests(McpServerFixture server)
{
    /// <summary>
    /// GET /users with an optional limit query parameter. Removing limit in a later version is the
    /// breaking change these tests look for. VersionRequestsTests reuses this spec under another
    /// title.
    /// </summary>
    internal const string Users = """
        openapi: 3.0.3
        info: { title: Versioned, version: 1.0.0 }
        paths:
          /users:
            get:
              parameters: [ { name: limit, in: query, required: false, schema: { type: integer } } ]
              responses: { '200': { description: ok } }
        """;

    private async Task<JsonElement> Ok(string tool, Dictionary<string, object?>? args = null)
    {
        var (json, isError) = await server.Call(tool, args);
        // The last 30 lines of the server's stderr go into the failure message.
        Assert.False(isError, $"{tool}: {json}\n{string.Join('\n', server.Stderr.TakeLast(30))}");
        return json;
    }

    /// <summary>
    /// Asserts that the tool reported an error and returns its text, so callers can check which
    /// argument it names.
    /// </summary>
    private async Task<string> Error(string tool, Dictionary<string, object?>? args = null)
    {
        var (json, isError) = await server.Call(tool, args);
        Assert.True(isError, $"{tool}: {json}");
        return json.ToString();
    }

    /// <summary>Runs <paramref name="body"/> on a new imported spec and its version 1.0.0, then deletes the spec.</summary>
    private async Task WithSpec(Func<string, string, Task> body)
    {
        // A new Guid in each title keeps this spec apart from the specs of other tests.
        var specId = (await Ok("import_spec", new() { ["content"] = Users.Replace("Versioned", "Versioned " + Guid.NewGuid().ToString("N")) }))
            .GetProperty("specificationId").GetString()!;
        try
        {
            await body(specId, (await Ok("get_spec", new() { ["specId"] = specId })).GetProperty("versions")[0].GetProperty("id").GetString()!);
        }
        finally
        {
            // Call rather than Ok, so a failing cleanup does not hide the body's own failure.
            await server.Call("delete_spec", new() { ["specId"] = specId });
        }
    }

    /// <summary>
    /// Later pairs overwrite earlier ones, including specId or versionId if they are passed again.
    /// </summary>
    private static Dictionary<string, object?> Args(string specId, string versionId, params (string Key, object? Value)[] more)
    {
        var args = new Dictionary<string, object?> { ["specId"] = specId, ["versionId"] = versionId };
        foreach (var (k, v) in more) args[k] = v;
        return args;
    }

    private async Task<string> NewVersion(string specId, string number) =>
        (await Ok("create_version", new() { ["specId"] = specId, ["versionNumber"] = number })).GetProperty("id").GetString()!;

    private async Task<JsonElement> Version(string specId, string versionId) => await Ok("get_version", Args(specId, versionId));

    [Fact]
    public async Task Versions_are_created_read_updated_listed_and_deleted() => await WithSpec(async (specId, v1) =>
    {
        var v2 = await NewVersion(specId, "2.0.0");
        // With suggestions the list is nested under "versions". The suggestions include 2.0.1, the
        // patch after the highest version, 2.0.0.
        var list = await Ok("list_versions", new() { ["specId"] = specId, ["includeSuggestions"] = true });
        Assert.Equal(2, list.GetProperty("versions").GetProperty("items").GetArrayLength());
        Assert.Contains("2.0.1", list.GetProperty("suggestions").ToString());

        // The update must carry the version's current row version, read just before. The reply
        // holds the new row version.
        var updated = await Ok("update_version", Args(specId, v2, ("rowVersion", (await Version(specId, v2)).GetProperty("rowVersion").GetString()), ("releaseNotes", "Adds teams")));
        Assert.Equal("Adds teams", (await Version(specId, v2)).GetProperty("releaseNotes").GetString());
        Assert.NotNull(updated.GetProperty("rowVersion").GetString());

        await Ok("delete_version", Args(specId, v2));
        // Without suggestions, items sit at the top level of the reply.
        Assert.Equal(1, (await Ok("list_versions", new() { ["specId"] = specId })).GetProperty("items").GetArrayLength());
        // A version number that already exists is rejected.
        Assert.Contains("already exists", await Error("create_version", new() { ["specId"] = specId, ["versionNumber"] = "1.0.0" }));
    });

    [Fact]
    public async Task A_published_version_compared_with_its_successor_shows_the_added_endpoint_and_the_removed_parameter_as_breaking() => await WithSpec(async (specId, v1) =>
    {
        await Ok("publish_version", Args(specId, v1));
        // An unknown publishTarget is rejected naming the argument, so the history keeps the
        // single publish above.
        Assert.Contains("publishTarget", await Error("publish_version", Args(specId, v1, ("publishTarget", "everyone"))));
        Assert.Equal(1, (await Ok("get_publish_history", Args(specId, v1))).GetProperty("totalCount").GetInt32());

        var v2 = await NewVersion(specId, "2.0.0");
        await Ok("create_endpoint", Args(specId, v2, ("path", "/teams"), ("method", "get")));
        var users = (await Ok("list_endpoints", Args(specId, v2))).GetProperty("endpoints").EnumerateArray()
            .Single(e => e.GetProperty("path").GetString() == "/users").GetProperty("id").GetString();
        var limit = (await Ok("get_endpoint", new() { ["specId"] = specId, ["endpointId"] = users })).GetProperty("parameters")[0].GetProperty("id").GetString();
        await Ok("delete_parameter", new() { ["specId"] = specId, ["endpointId"] = users, ["parameterId"] = limit });

        var diff = (await Ok("compare_versions", new() { ["specId"] = specId, ["sourceVersionId"] = v1, ["targetVersionId"] = v2 })).ToString();
        Assert.Contains("/teams", diff);
        Assert.Contains("limit", diff);
        var flags = await Ok("compare_versions", new() { ["specId"] = specId, ["targetVersionId"] = v2, ["detail"] = "flags" });
        var summary = flags.GetProperty("summary");
        // /teams is counted as added and /users as modified.
        Assert.Equal((1, 1), (summary.GetProperty("endpointsAdded").GetInt32(), summary.GetProperty("endpointsModified").GetInt32()));
        // An unknown detail level is rejected naming the argument.
        Assert.Contains("detail", await Error("compare_versions", new() { ["specId"] = specId, ["targetVersionId"] = v2, ["detail"] = "some" }));

        var changelog = (await Ok("generate_changelog", Args(specId, v2))).GetProperty("changelog").GetString()!;
        // The text before "#### Modified" is the added part, so /teams must appear there.
        Assert.Contains("`Get /teams`", changelog.Split("#### Modified")[0]);
        Assert.Contains("`Get /users` - Changed: parameters", changelog);

        var breaking = await Ok("get_breaking_changes", new() { ["specId"] = specId, ["sourceVersionId"] = v1, ["targetVersionId"] = v2 });
        // Only the removed limit parameter is classified; the added /teams endpoint yields no
        // classified change.
        var change = Assert.Single(breaking.GetProperty("classifiedChanges").EnumerateArray());
        Assert.Equal(("breaking", "param-removed"), (change.GetProperty("classification").GetString(), change.GetProperty("ruleId").GetString()));
    });

    [Fact]
    public async Task Manage_version_status_moves_a_version_through_review_publish_deprecation_and_withdrawal() => await WithSpec(async (specId, v1) =>
    {
        // With approval off, deprecate takes effect at once.
        await Ok("update_deprecation_policy", new() { ["requireApproval"] = false });
        await Ok("manage_version_status", Args(specId, v1, ("action", "submit_for_review")));
        Assert.Equal("review", (await Version(specId, v1)).GetProperty("status").GetString(), ignoreCase: true);
        await Ok("manage_version_status", Args(specId, v1, ("action", "return_to_draft")));
        Assert.Equal("draft", (await Version(specId, v1)).GetProperty("status").GetString(), ignoreCase: true);
        await Ok("publish_version", Args(specId, v1));
        await Ok("manage_version_status", Args(specId, v1, ("action", "unpublish")));
        // Only the published status is ruled out; the status after unpublish is not fixed here.
        Assert.NotEqual("published", (await Version(specId, v1)).GetProperty("status").GetString(), StringComparer.OrdinalIgnoreCase);
        await Ok("publish_version", Args(specId, v1, ("publishTarget", "public")));
        await Ok("set_version_alias", Args(specId, v1, ("alias", "stable")));
        Assert.Equal("stable", (await Version(specId, v1)).GetProperty("alias").GetString());
        await Ok("manage_version_status", Args(specId, v1, ("action", "deprecate")));
        var deprecated = await Version(specId, v1);
        Assert.Equal("deprecated", deprecated.GetProperty("status").GetString(), ignoreCase: true);
        Assert.NotEqual(JsonValueKind.Null, deprecated.GetProperty("deprecatedAt").ValueKind);
        // archive is not an accepted action.
        Assert.Contains("action", await Error("manage_version_status", Args(specId, v1, ("action", "archive"))));
    });

    [Fact]
    public async Task Promote_version_pins_an_environment_rollback_restores_the_previous_pin_and_a_deprecated_pin_is_frozen() => await WithSpec(async (specId, v1) =>
    {
        // A Guid fragment keeps the name unique; the environment is deleted in the finally block.
        var env = (await Ok("create_environment", new() { ["name"] = "Pins " + Guid.NewGuid().ToString("N")[..8], ["type"] = "custom" })).GetProperty("id").GetString()!;
        try
        {
            await Ok("publish_version", Args(specId, v1));
            var impact = await Ok("pre_publish_impact", Args(specId, v1));
            Assert.False(impact.GetProperty("hasDependents").GetBoolean());
            await Ok("promote_version", Args(specId, v1, ("environmentId", env)));
            var v2 = await NewVersion(specId, "1.1.0");
            await Ok("publish_version", Args(specId, v2));
            var promoted = await Ok("promote_version", Args(specId, v2, ("environmentId", env)));
            // Promoting 1.1.0 onto the environment pinned at 1.0.0 reports 1.0.0 as the previous
            // version.
            Assert.Equal("1.0.0", promoted.GetProperty("previousVersionNumber").GetString());

            var pin = (await Ok("get_environment_pins", new() { ["specId"] = specId })).GetProperty("pins").EnumerateArray()
                .Single(p => p.GetProperty("environmentId").GetString() == env);
            Assert.Equal("1.1.0", pin.GetProperty("versionNumber").GetString());
            // Rolling back restores 1.0.0 and marks the pin as a rollback.
            var rolledBack = await Ok("rollback_environment_pin", new() { ["specId"] = specId, ["environmentId"] = env });
            Assert.Equal(("1.0.0", true), (rolledBack.GetProperty("versionNumber").GetString(), rolledBack.GetProperty("isRollback").GetBoolean()));
            await Ok("update_deprecation_policy", new() { ["requireApproval"] = false });
            // Deprecating 1.0.0, which the pin now holds again, freezes the pin.
            await Ok("manage_version_status", Args(specId, v1, ("action", "deprecate")));
            Assert.True((await Ok("get_environment_pins", new() { ["specId"] = specId })).GetProperty("pins").EnumerateArray()
                .Single(p => p.GetProperty("environmentId").GetString() == env).GetProperty("isFrozen").GetBoolean());
            Assert.Contains("publishTarget", await Error("promote_version", Args(specId, v2, ("environmentId", env), ("publishTarget", "nowhere"))));
        }
        finally { await server.Call("delete_environment", new() { ["environmentId"] = env }); }
    });

    [Fact]
    public async Task Schedule_publish_lists_the_pending_schedule_and_cancels_it() => await WithSpec(async (specId, v1) =>
    {
        // Two days ahead, in UTC with a Z suffix.
        var when = DateTime.UtcNow.AddDays(2).ToString("yyyy-MM-ddTHH:mm:ssZ");
        var scheduled = await Ok("schedule_publish", Args(specId, v1, ("scheduledFor", when), ("releaseNotes", "later")));
        var id = scheduled.GetProperty("scheduledPublishId").GetString()!;
        Assert.Equal(id, (await Ok("get_scheduled_publishes", Args(specId, v1))).GetProperty("items")[0].GetProperty("id").GetString());

        await Ok("cancel_scheduled_publish", Args(specId, v1, ("scheduledPublishId", id)));
        // Cancelled schedules are left out unless includeCancelled is set.
        Assert.Equal(0, (await Ok("get_scheduled_publishes", Args(specId, v1))).GetProperty("totalCount").GetInt32());
        Assert.Equal(1, (await Ok("get_scheduled_publishes", Args(specId, v1, ("includeCancelled", true)))).GetProperty("totalCount").GetInt32());
        // Text that is not a date is rejected naming scheduledFor.
        Assert.Contains("scheduledFor", await Error("schedule_publish", Args(specId, v1, ("scheduledFor", "next tuesday"))));
    });

    [Fact]
    public async Task Migrate_version_prompt_embeds_the_existing_versions() => await WithSpec(async (specId, _) =>
    {
        var result = await server.Client.GetPromptAsync("migrate_version", new Dictionary<string, object?> { ["specId"] = specId, ["targetVersion"] = "3.0.0" });
        var text = Assert.IsType<TextContentBlock>(Assert.Single(result.Messages).Content).Text;
        Assert.Contains("version 3.0.0", text);
        // The existing version appears quoted in the prompt text.
        Assert.Contains("\"1.0.0\"", text);
    });
}
