using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Xunit;

namespace Qualetro.Tests;

/// <summary>
/// Fixtures (project and organization, imports, versions, usage), seeds run against the test's
/// target by the program's seed runner, and the snapshots recorded from them.
/// </summary>
[Collection(ProgramHost.Collection)]
public class TestingFixturesSeedsTests(ProgramHost host)
{
    [Fact]
    public async Task A_project_fixture_is_created_read_listed_updated_and_deleted()
    {
        // A six-character GUID suffix keeps fixture names distinct between tests on the shared
        // host.
        var name = "users" + Guid.NewGuid().ToString("N")[..6];
        // A JSON array of two objects counts as two entries.
        var created = await host.Ok("create_fixture", new() { ["name"] = name, ["contentRaw"] = """[{"name":"a"},{"name":"b"}]""", ["format"] = "json", ["tags"] = "people" });
        var fixture = await host.Ok("get_fixture", new() { ["fixtureId"] = created.Id("fixtureId") });
        Assert.Equal(2, fixture.GetProperty("entryCount").GetInt32());
        var listed = await host.Ok("list_fixtures", new() { ["tagFilter"] = "people" });
        Assert.Contains(listed.GetProperty("items").EnumerateArray(), f => f.Id() == created.Id("fixtureId"));

        await host.Ok("update_fixture_metadata", new() { ["fixtureId"] = created.Id("fixtureId"), ["name"] = name + "x", ["description"] = "renamed" });
        // A one-item YAML list replaces the JSON content. The count drops to 1 and the version
        // number moves past 1.
        var content = await host.Ok("update_fixture_content", new() { ["fixtureId"] = created.Id("fixtureId"), ["contentRaw"] = "- name: c\n", ["format"] = "yaml" });
        fixture = await host.Ok("get_fixture", new() { ["fixtureId"] = created.Id("fixtureId") });
        Assert.Equal("renamed", fixture.GetProperty("description").GetString());
        Assert.Equal(1, fixture.GetProperty("entryCount").GetInt32());
        Assert.True(fixture.GetProperty("versionNumber").GetInt32() > 1, content.ToString());

        await host.Ok("delete_fixture", new() { ["fixtureId"] = created.Id("fixtureId") });
        await host.Error("get_fixture", new() { ["fixtureId"] = created.Id("fixtureId") });
    }

    [Fact]
    public async Task Fixture_versions_are_listed_and_an_earlier_one_restored_as_a_new_version()
    {
        // Create gives version 1 and the update gives version 2. Restoring version 1 adds version
        // 3 with the old content instead of rewriting history.
        var created = await host.Ok("create_fixture", new() { ["name"] = "v" + Guid.NewGuid().ToString("N")[..6], ["contentRaw"] = """[1]""", ["format"] = "json" });
        await host.Ok("update_fixture_content", new() { ["fixtureId"] = created.Id("fixtureId"), ["contentRaw"] = """[1,2]""", ["format"] = "json" });
        var versions = await host.Ok("get_fixture_usage", new() { ["fixtureId"] = created.Id("fixtureId"), ["view"] = "versions" });
        Assert.Equal(2, versions.GetProperty("count").GetInt32());
        var first = versions.GetProperty("versions").EnumerateArray().Single(v => v.GetProperty("content").GetString() == "[1]");

        var restored = await host.Ok("restore_fixture_version", new() { ["fixtureId"] = created.Id("fixtureId"), ["versionNumber"] = first.GetProperty("versionNumber").GetInt32() });
        Assert.Equal("[1]", restored.GetProperty("fixture").GetProperty("contentRaw").GetString());
        Assert.Equal(3, restored.GetProperty("fixture").GetProperty("versionNumber").GetInt32());
    }

    [Fact]
    public async Task An_org_fixture_is_made_imported_into_the_project_listed_and_removed()
    {
        var made = await host.Ok("manage_org_fixture", new() { ["action"] = "create", ["name"] = "countries" + Guid.NewGuid().ToString("N")[..6], ["format"] = "json", ["content"] = """["de","fr"]""" });
        var orgFixtureId = made.GetProperty("fixture").Id();
        await host.Ok("manage_org_fixture", new() { ["action"] = "update_content", ["fixtureId"] = orgFixtureId, ["format"] = "json", ["content"] = """["de","fr","it"]""" });
        await host.Ok("manage_org_fixture", new() { ["action"] = "update_metadata", ["fixtureId"] = orgFixtureId, ["name"] = "countries", ["description"] = "ISO" });
        var one = await host.Ok("list_org_fixtures", new() { ["fixtureId"] = orgFixtureId });
        Assert.Contains("it", one.ToString());
        // With a fixtureId, list_org_fixtures returns that one fixture including its updated
        // content. Without one, it lists them all.
        Assert.Contains(orgFixtureId, (await host.Ok("list_org_fixtures")).ToString());

        var imported = await host.Ok("manage_fixture_import", new() { ["action"] = "import", ["orgFixtureId"] = orgFixtureId, ["alias"] = "nations" });
        Assert.Contains(imported.Id("importId"), (await host.Ok("list_fixture_imports")).ToString());
        await host.Ok("manage_fixture_import", new() { ["action"] = "remove", ["importId"] = imported.Id("importId") });
        Assert.DoesNotContain(imported.Id("importId"), (await host.Ok("list_fixture_imports")).ToString());
        await host.Ok("manage_org_fixture", new() { ["action"] = "delete", ["fixtureId"] = orgFixtureId });
        Assert.DoesNotContain(orgFixtureId, (await host.Ok("list_org_fixtures")).ToString());
    }

    [Fact]
    public async Task A_seed_loops_over_a_fixture_against_the_target_captures_a_value_and_is_listed_as_its_user()
    {
        // POST answers "u-" plus the path length. "/groups" is 7 characters, so groupId is
        // captured as "u-7" and the last step requests /groups/u-7.
        host.Target.Handle = context => context.Request.Method == "POST"
            ? context.Response.WriteAsJsonAsync(new { id = "u-" + context.Request.Path.Value!.Length })
            : context.Response.WriteAsJsonAsync(new { ok = true });
        var environmentId = await host.TargetEnvironment();
        var name = "people" + Guid.NewGuid().ToString("N")[..6];
        var fixture = await host.Ok("create_fixture", new() { ["name"] = name, ["contentRaw"] = """[{"name":"ann"},{"name":"bob"}]""", ["format"] = "json" });
        var seed = await host.Ok("create_seed", new()
        {
            ["name"] = "People",
            ["preRunSteps"] = $$$"""
                [{"type":"fixtureLoop","method":"PUT","url":"{{baseUrl}}/people/{{person.name}}","loopFixturePath":"{{{name}}}","loopVariableName":"person"},
                 {"method":"POST","url":"{{baseUrl}}/groups","captureToVariables":"groupId:$.id"},
                 {"type":"delayMs","delayMs":5},
                 {"method":"GET","url":"{{baseUrl}}/groups/{{groupId}}"}]
                """,
        });
        Assert.Equal(4, seed.GetProperty("preRunStepCount").GetInt32());

        var run = await host.Ok("run_seed", new() { ["seedId"] = seed.Id(), ["environmentId"] = environmentId });
        Assert.Equal("succeeded", run.GetProperty("status").GetString());
        Assert.Equal("u-7", run.GetProperty("capturedVariables").GetProperty("groupId").GetString());
        // The loop sends exactly one PUT per fixture entry.
        Assert.Single(host.Received("/people/ann"));
        Assert.Single(host.Received("/people/bob"));
        Assert.Single(host.Received("/groups/u-7"));

        var suiteId = await host.NewSuite();
        // Referring to the fixture by name in the body is what makes this case a user of it. The
        // GET case refers to nothing and must not be listed.
        var user = await host.NewCase(suiteId, "post", "/people", body: "{\"name\":\"{{fixture." + name + "[0].name}}\"}");
        var other = await host.NewCase(suiteId, "get", "/other");
        var usedBy = (await host.Ok("get_fixture_usage", new() { ["fixtureId"] = fixture.Id("fixtureId") })).GetProperty("usedBy").EnumerateArray().Select(u => u.GetProperty("consumerId").GetString()).ToArray();
        Assert.Contains(seed.Id(), usedBy);
        Assert.Contains(user, usedBy);
        Assert.DoesNotContain(other, usedBy);
    }

    [Fact]
    public async Task A_dry_run_plans_the_seeds_calls_without_sending_one()
    {
        var environmentId = await host.TargetEnvironment();
        var path = "/dry-" + Guid.NewGuid().ToString("N")[..6];
        // A post-phase step. The run below must name phase "post" to reach it.
        var seed = await host.Ok("create_seed", new() { ["name"] = "Dry", ["postRunSteps"] = $$$"""[{"method":"DELETE","url":"{{baseUrl}}{{{path}}}"}]""" });
        var dry = await host.Ok("run_seed", new() { ["seedId"] = seed.Id(), ["phase"] = "post", ["dryRun"] = true, ["environmentId"] = environmentId });
        Assert.Equal("valid", dry.GetProperty("status").GetString());
        // The planned call shows {{baseUrl}} already expanded to the target URL, yet the target
        // receives nothing.
        Assert.Contains(TargetApi.Url + path, Assert.Single(dry.GetProperty("plannedCalls").EnumerateArray()).ToString());
        Assert.Empty(host.Received(path));

        var name = "dry" + Guid.NewGuid().ToString("N")[..6];
        await host.Ok("create_fixture", new() { ["name"] = name, ["contentRaw"] = """[{"name":"ann"}]""", ["format"] = "json" });
        // A dry run still expands the loop over the fixture: one entry gives one planned call
        // ending in /ann.
        var loop = await host.Ok("create_seed", new() { ["name"] = "Dry loop", ["preRunSteps"] = $$$"""[{"type":"fixtureLoop","method":"PUT","url":"{{baseUrl}}{{{path}}}/{{person.name}}","loopFixturePath":"{{{name}}}","loopVariableName":"person"}]""" });
        var dryLoop = await host.Ok("run_seed", new() { ["seedId"] = loop.Id(), ["dryRun"] = true, ["environmentId"] = environmentId });
        Assert.Equal("valid", dryLoop.GetProperty("status").GetString());
        Assert.Contains(TargetApi.Url + path + "/ann", Assert.Single(dryLoop.GetProperty("plannedCalls").EnumerateArray()).ToString());
    }

    [Fact]
    public async Task Seeds_are_listed_updated_and_deleted()
    {
        var seedId = (await host.Ok("create_seed", new() { ["name"] = "Edit", ["preRunSteps"] = """[{"method":"GET","url":"/a"}]""" })).Id();
        var updated = await host.Ok("manage_seed", new() { ["action"] = "update", ["seedId"] = seedId, ["name"] = "Edited", ["timeoutSeconds"] = 5 });
        Assert.Equal("Edited", updated.GetProperty("seed").GetProperty("name").GetString());
        var one = await host.Ok("list_seeds", new() { ["seedId"] = seedId });
        Assert.Single(one.GetProperty("seed").GetProperty("preRunSteps").EnumerateArray());
        // The full list must reflect the updated timeoutSeconds, not only the update response.
        Assert.Contains((await host.Ok("list_seeds")).GetProperty("seeds").EnumerateArray(), s => s.Id() == seedId && s.GetProperty("timeoutSeconds").GetInt32() == 5);
        await host.Ok("manage_seed", new() { ["action"] = "delete", ["seedId"] = seedId });
        Assert.DoesNotContain((await host.Ok("list_seeds")).GetProperty("seeds").EnumerateArray(), s => s.Id() == seedId);
    }

    [Fact]
    public async Task A_snapshot_records_what_a_seed_made_and_restoring_it_deletes_that_on_the_target()
    {
        var itemId = Guid.NewGuid().ToString("N");
        // Every request gets the same id back. The seed captures itemId, and the restore must send
        // DELETE to /items/{itemId}.
        host.Target.Handle = context => context.Response.WriteAsJsonAsync(new { id = itemId });
        var environmentId = await host.TargetEnvironment();
        var seed = await host.Ok("create_seed", new() { ["name"] = "Items", ["preRunSteps"] = """[{"method":"POST","url":"{{baseUrl}}/items","captureToVariables":"id:$.id"}]""" });

        // Recording runs the base seed against the target, and its single capturing POST yields
        // one resource.
        var snapshot = await host.Ok("record_snapshot", new() { ["name"] = "One item", ["environmentId"] = environmentId, ["baseSeedId"] = seed.Id() });
        Assert.Equal(1, snapshot.GetProperty("resourceCount").GetInt32());
        Assert.Contains((await host.Ok("list_snapshots")).GetProperty("items").EnumerateArray(), s => s.Id() == snapshot.Id());
        Assert.Contains(itemId, (await host.Ok("list_snapshots", new() { ["snapshotId"] = snapshot.Id() })).ToString());

        var restored = await host.Ok("restore_snapshot", new() { ["snapshotId"] = snapshot.Id() });
        Assert.Equal("restored", restored.GetProperty("status").GetString());
        Assert.Contains(host.Received("/items/" + itemId), r => r.Method == "DELETE");

        await host.Ok("delete_snapshot", new() { ["snapshotId"] = snapshot.Id() });
        Assert.DoesNotContain((await host.Ok("list_snapshots")).GetProperty("items").EnumerateArray(), s => s.Id() == snapshot.Id());
    }

    [Fact]
    public async Task Mistakes_in_fixture_and_seed_arguments_are_refused()
    {
        // The seed and fixture ids below match nothing. The asserted text shows each refusal names
        // the bad step type, phase or view.
        Assert.Contains("Invalid seed step type", await host.Error("create_seed", new() { ["name"] = "Bad", ["preRunSteps"] = """[{"type":"teleport"}]""" }));
        Assert.Contains("Invalid phase", await host.Error("run_seed", new() { ["seedId"] = Guid.NewGuid().ToString(), ["phase"] = "during" }));
        Assert.Contains("Invalid view", await host.Error("get_fixture_usage", new() { ["fixtureId"] = Guid.NewGuid().ToString(), ["view"] = "owners" }));
    }
}
