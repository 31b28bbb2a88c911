using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Qualetro.Modules.Testing.Application.Commands.ExecuteTestSuite;
using Xunit;

namespace Qualetro.Tests;

/// <summary>
/// Assertions and scripts evaluated by the program's runner on a real response of the test's
/// target; request configs and headers, data sets, script snippets, folders and ordering.
/// </summary>
[Collection(ProgramHost.Collection)]
public class TestingRequestsTests(ProgramHost host)
{
    [Fact]
    public async Task A_run_evaluates_header_body_latency_and_schema_assertions_on_the_real_response()
    {
        // The response carries a header and a JSON body that the five assertions below check.
        host.Target.Handle = context =>
        {
            context.Response.Headers["X-Version"] = "7";
            return context.Response.WriteAsJsonAsync(new { id = 5, name = "five" });
        };
        // The last schema assertion wants "name" to be an integer, but the target sends the string
        // "five", so it alone should fail.
        var caseId = await host.NewCase(await host.NewSuite(), "get", "/thing", assertions: """
            [{"type":"header","target":"X-Version","operator":"equals","expectedValue":"7"},
             {"type":"body","operator":"contains","expectedValue":"five"},
             {"type":"latency","operator":"lt","expectedValue":"10000"},
             {"type":"schema","operator":"equals","expectedValue":"{\"type\":\"object\",\"required\":[\"id\"],\"properties\":{\"id\":{\"type\":\"integer\"}}}"},
             {"type":"schema","operator":"equals","expectedValue":"{\"type\":\"object\",\"properties\":{\"name\":{\"type\":\"integer\"}}}"}]
            """);
        var run = await host.Ok("run_test_case", new() { ["testCaseId"] = caseId, ["environmentId"] = await host.TargetEnvironment() });
        var passed = run.GetProperty("assertionResults").EnumerateArray().Select(a => a.GetProperty("passed").GetBoolean()).ToArray();
        // Results come back in the order the assertions were given. The one failing assertion
        // makes the whole case fail.
        Assert.Equal([true, true, true, true, false], passed);
        Assert.False(run.GetProperty("passed").GetBoolean());
    }

    [Fact]
    public async Task Pre_request_and_post_response_scripts_run_on_the_request_and_the_real_response()
    {
        // The target echoes the X-Signed header it receives into the body's greeting.
        host.Target.Handle = context => context.Response.WriteAsJsonAsync(new { greeting = "hi " + context.Request.Headers["X-Signed"] });
        var suiteId = await host.NewSuite();
        // The pre-request header depends on the base URL's length, so a 22-character URL gives
        // "sig-22". The post-response script stores the greeting for the next case.
        await host.NewCase(suiteId, "get", "/scripted",
            preRequestScript: "request.addHeader('X-Signed', 'sig-' + env.baseUrl.length); console.log('pre ran');",
            postResponseScript: "rb.setVariable('greeting', response.jsonPath('$.greeting')); console.log('status', response.status);");
        // This case only passes the greeting on if it runs after "/scripted" in the same run,
        // since the variable is set by that case's script.
        await host.NewCase(suiteId, "get", "/next", headers: """[{"name":"X-Greeting","value":"{{greeting}}"}]""");
        var run = await host.Ok("run_test_suite", new() { ["testSuiteId"] = suiteId, ["environmentId"] = await host.TargetEnvironment() });
        Assert.True(run.GetProperty("allPassed").GetBoolean(), run.ToString());
        // Last, because the shared target keeps every request it has ever been sent.
        Assert.Equal("sig-" + TargetApi.Url.Length, host.Received("/scripted").Last().Headers["X-Signed"]);

        var testRun = await host.Ok("get_test_run", new() { ["testRunId"] = run.Id("testRunId") });
        // The first result belongs to the "/scripted" case, the one that has scripts.
        var result = await host.Ok("get_test_result", new() { ["testResultId"] = testRun.GetProperty("results")[0].Id() });
        Assert.Contains("pre ran", result.GetProperty("preRequestScriptOutput").ToString());
        Assert.Contains("status 200", result.GetProperty("postResponseScriptOutput").ToString());
        // The greeting made from the signed header reached the second case through the variable.
        Assert.Equal("hi sig-" + TargetApi.Url.Length, host.Received("/next").Last().Headers["X-Greeting"]);
    }

    [Fact]
    public async Task A_post_response_script_reads_the_parsed_body_and_json_path_values_as_plain_values()
    {
        host.Target.Handle = context => context.Response.WriteAsJsonAsync(new { name = "five", n = 5 });
        var suiteId = await host.NewSuite();
        await host.NewCase(suiteId, "get", "/parsed",
            postResponseScript: "rb.setVariable('read', response.json().name + ':' + (response.jsonPath('$.n') + 1) + ':' + (response.jsonPath('$.name') === 'five'));");
        await host.NewCase(suiteId, "get", "/read", headers: """[{"name":"X-Read","value":"{{read}}"}]""");
        await host.Ok("run_test_suite", new() { ["testSuiteId"] = suiteId, ["environmentId"] = await host.TargetEnvironment() });
        Assert.Equal("five:6:true", host.Received("/read").Last().Headers["X-Read"]);
    }

    [Fact]
    public async Task A_body_is_sent_with_a_content_type_that_carries_a_charset()
    {
        host.Target.Handle = context => context.Response.WriteAsJsonAsync(new { ok = true });
        // The case has its own Content-Type with a charset, as well as the JSON content type
        // NewCase sets for a body. The charset form is what must arrive.
        var caseId = await host.NewCase(await host.NewSuite(), "post", "/typed", headers: """[{"name":"Content-Type","value":"application/json; charset=utf-8"}]""", body: """{"a":1}""");
        var run = await host.Ok("run_test_case", new() { ["testCaseId"] = caseId, ["environmentId"] = await host.TargetEnvironment() });
        Assert.True(run.GetProperty("passed").GetBoolean(), run.ToString());
        // Single: the run sends exactly one request to this path.
        Assert.Equal("application/json; charset=utf-8", Assert.Single(host.Received("/typed")).Headers["Content-Type"]);
    }

    [Fact]
    public async Task A_data_set_is_managed_and_a_data_driven_run_sends_one_request_a_row()
    {
        var suiteId = await host.NewSuite();
        // The {{data.login}} placeholder is filled in from each row of the data set.
        await host.NewCase(suiteId, "get", "/users/{{data.login}}");
        var created = await host.Ok("manage_test_data_set", new() { ["action"] = "create", ["testSuiteId"] = suiteId, ["name"] = "Logins", ["columnsJson"] = """["login"]""", ["rowsJson"] = """[["ann"]]""" });
        // Append mode keeps the existing "ann" row and adds "bob", giving 2 rows.
        var appended = await host.Ok("manage_test_data_set", new() { ["action"] = "import", ["testSuiteId"] = suiteId, ["dataSetId"] = created.Id("dataSetId"), ["name"] = "Logins", ["columnsJson"] = """["login"]""", ["rowsJson"] = """[["bob"]]""", ["mode"] = "append" });
        Assert.Equal(2, appended.GetProperty("rows").GetInt32());
        // Only the description is given, and the check below reads it back.
        await host.Ok("manage_test_data_set", new() { ["action"] = "update", ["dataSetId"] = created.Id("dataSetId"), ["description"] = "two users" });
        Assert.Contains("two users", (await host.Ok("list_test_data_sets", new() { ["dataSetId"] = created.Id("dataSetId") })).ToString());
        Assert.Contains(created.Id("dataSetId"), (await host.Ok("list_test_data_sets", new() { ["testSuiteId"] = suiteId })).ToString());

        var environmentId = Guid.Parse(await host.TargetEnvironment());
        // The data-driven run is sent through the mediator, with the data set's public id.
        var result = await host.Send(new ExecuteTestSuiteCommand(host.OrganizationId, Guid.Parse(host.ProjectId), Guid.Parse(suiteId), environmentId, host.UserId,
            DataSetPublicId: Guid.Parse(created.Id("dataSetId"))));
        // One result per row, and each row's login reaches the target exactly once.
        Assert.Equal(2, result.Results.Count);
        Assert.Single(host.Received("/users/ann"));
        Assert.Single(host.Received("/users/bob"));

        await host.Ok("manage_test_data_set", new() { ["action"] = "delete", ["dataSetId"] = created.Id("dataSetId") });
        Assert.DoesNotContain(created.Id("dataSetId"), (await host.Ok("list_test_data_sets", new() { ["testSuiteId"] = suiteId })).ToString());
    }

    [Fact]
    public async Task Script_snippets_are_created_searched_updated_and_deleted()
    {
        // A unique name makes the search below match this snippet only.
        var name = "sign" + Guid.NewGuid().ToString("N")[..6];
        var created = await host.Ok("manage_script_snippet", new() { ["action"] = "create", ["name"] = name, ["code"] = "request.addHeader('X-A','1');", ["tags"] = "auth" });
        // A comma-separated tag string with a space is stored as the two trimmed tags "auth" and
        // "sign".
        var updated = await host.Ok("manage_script_snippet", new() { ["action"] = "update", ["snippetId"] = created.Id("snippetId"), ["tags"] = "auth, sign" });
        Assert.Equal(["auth", "sign"], updated.GetProperty("tags").EnumerateArray().Select(t => t.GetString()));
        var found = await host.Ok("list_script_snippets", new() { ["searchTerm"] = name });
        Assert.Equal("request.addHeader('X-A','1');", Assert.Single(found.GetProperty("snippets").EnumerateArray()).GetProperty("code").GetString());
        await host.Ok("manage_script_snippet", new() { ["action"] = "delete", ["snippetId"] = created.Id("snippetId") });
        Assert.Empty((await host.Ok("list_script_snippets", new() { ["searchTerm"] = name })).GetProperty("snippets").EnumerateArray());
    }

    [Fact]
    public async Task Request_headers_are_added_updated_reordered_and_deleted_and_the_request_config_removed()
    {
        // The case starts with an Accept header, so adding X-Key makes two headers.
        var caseId = await host.NewCase(await host.NewSuite(), "get", "/h", headers: """[{"name":"Accept","value":"application/json"}]""");
        var added = await host.Ok("manage_request_header", new() { ["action"] = "add", ["testCaseId"] = caseId, ["name"] = "X-Key", ["value"] = "{{key}}" });
        // The update both renames the header and disables it. The check below reads both changes
        // back.
        await host.Ok("manage_request_header", new() { ["action"] = "update", ["testCaseId"] = caseId, ["headerId"] = added.Id("headerId"), ["name"] = "X-Api-Key", ["value"] = "k", ["isEnabled"] = false });
        var config = await host.Ok("get_request_config", new() { ["testCaseId"] = caseId });
        // This assumes the headers are listed in creation order, Accept first.
        var ids = config.GetProperty("headers").EnumerateArray().Select(h => h.Id()).ToArray();
        // Reversing the two ids should put the renamed header first.
        await host.Ok("manage_request_header", new() { ["action"] = "reorder", ["testCaseId"] = caseId, ["headerIds"] = ids[1] + "," + ids[0] });
        config = await host.Ok("get_request_config", new() { ["testCaseId"] = caseId });
        // Sorted by "order" so the check doesn't rest on the order the array is returned in.
        var first = config.GetProperty("headers").EnumerateArray().OrderBy(h => h.GetProperty("order").GetInt32()).First();
        Assert.Equal("X-Api-Key", first.GetProperty("name").GetString());
        Assert.False(first.GetProperty("isEnabled").GetBoolean());

        // Deletes Accept, leaving the renamed header alone.
        await host.Ok("manage_request_header", new() { ["action"] = "delete", ["testCaseId"] = caseId, ["headerId"] = ids[0] });
        Assert.Single((await host.Ok("get_request_config", new() { ["testCaseId"] = caseId })).GetProperty("headers").EnumerateArray());
        await host.Ok("delete_request_config", new() { ["testCaseId"] = caseId });
        // Once the config is gone the tool still succeeds, reporting "not_found" in its result.
        Assert.Equal("not_found", (await host.Ok("get_request_config", new() { ["testCaseId"] = caseId })).GetProperty("status").GetString());
    }

    [Fact]
    public async Task Folders_of_both_trees_are_made_moved_reordered_renamed_and_deleted_and_items_moved_into_them()
    {
        // Suite and scenario folders go through the same steps.
        foreach (var type in new[] { "suite", "scenario" })
        {
            var a = (await host.Ok("manage_test_folder", new() { ["action"] = "create", ["folderType"] = type, ["name"] = "A" })).Id();
            var b = (await host.Ok("manage_test_folder", new() { ["action"] = "create", ["folderType"] = type, ["name"] = "B" })).Id();
            await host.Ok("manage_test_folder", new() { ["action"] = "update", ["folderType"] = type, ["folderId"] = a, ["name"] = "A2" });
            var c = (await host.Ok("manage_test_folder", new() { ["action"] = "create", ["folderType"] = type, ["name"] = "C" })).Id();
            await host.Ok("manage_test_folder", new() { ["action"] = "move", ["folderType"] = type, ["folderId"] = c, ["parentFolderId"] = a });
            // Only A and B are reordered. C is now inside A.
            await host.Ok("manage_test_folder", new() { ["action"] = "reorder", ["folderType"] = type, ["folderIds"] = b + "," + a });
            var item = type == "suite" ? await host.NewSuite() : (await host.Ok("create_scenario", new() { ["name"] = "In folder" })).Id();
            await host.Ok("move_test_item_to_folder", new() { ["itemType"] = type, ["itemId"] = item, ["folderId"] = b });

            var folders = (await host.Ok("list_test_folders", new() { ["folderType"] = type })).GetProperty("items").EnumerateArray().ToDictionary(f => f.Id());
            Assert.Equal("A2", folders[a].GetProperty("name").GetString());
            Assert.Equal(a, folders[c].GetProperty("parentFolderId").GetString());
            // A lower sortOrder means listed earlier, so B now comes before A.
            Assert.True(folders[b].GetProperty("sortOrder").GetInt32() < folders[a].GetProperty("sortOrder").GetInt32());
            Assert.Equal(1, folders[b].GetProperty(type == "suite" ? "suiteCount" : "scenarioCount").GetInt32());
            // C, the child, is deleted before its parent A. B is kept with its item.
            foreach (var id in new[] { c, a })
                await host.Ok("manage_test_folder", new() { ["action"] = "delete", ["folderType"] = type, ["folderId"] = id });
            Assert.DoesNotContain(a, (await host.Ok("list_test_folders", new() { ["folderType"] = type })).ToString());
        }
    }

    [Fact]
    public async Task Test_cases_and_assertions_are_reordered()
    {
        var suiteId = await host.NewSuite();
        var first = await host.NewCase(suiteId, "get", "/1", assertions: """[{"type":"status","operator":"eq","expectedValue":"200"},{"type":"body","operator":"contains","expectedValue":"x"}]""");
        var second = await host.NewCase(suiteId, "get", "/2");
        // Reversing the ids should list the second case first.
        await host.Ok("reorder_test_items", new() { ["itemType"] = "test_case", ["testSuiteId"] = suiteId, ["itemIds"] = second + "," + first });
        var cases = await host.Ok("list_test_cases", new() { ["testSuiteId"] = suiteId });
        Assert.Equal([second, first], cases.GetProperty("items").EnumerateArray().Select(c => c.Id()));

        var assertions = (await host.Ok("list_test_cases", new() { ["testCaseId"] = first })).GetProperty("testCase").GetProperty("assertions").EnumerateArray().Select(a => a.Id()).ToArray();
        await host.Ok("reorder_test_items", new() { ["itemType"] = "assertion", ["testCaseId"] = first, ["itemIds"] = assertions[1] + "," + assertions[0] });
        var reordered = (await host.Ok("list_test_cases", new() { ["testCaseId"] = first })).GetProperty("testCase").GetProperty("assertions");
        // The type is reported as "Body", with a capital, though it was created as "body".
        Assert.Equal("Body", reordered[0].GetProperty("type").GetString());

        var other = await host.NewSuite();
        // Suites of other tests share this list, so only the relative positions of the two suites
        // are compared, within the first 100.
        await host.Ok("reorder_test_items", new() { ["itemType"] = "suite", ["itemIds"] = other + "," + suiteId });
        var suites = (await host.Ok("list_test_suites", new() { ["take"] = 100 })).GetProperty("items").EnumerateArray().Select(s => s.Id()).ToList();
        Assert.True(suites.IndexOf(other) < suites.IndexOf(suiteId));
    }

    [Fact]
    public async Task Mistakes_in_request_folder_and_data_set_arguments_are_refused()
    {
        var caseId = await host.NewCase(await host.NewSuite(), "get", "/m");
        // An update with no headerId is refused, and the error names the missing argument.
        Assert.Contains("headerId", await host.Error("manage_request_header", new() { ["action"] = "update", ["testCaseId"] = caseId, ["name"] = "X", ["value"] = "1" }));
        Assert.Contains("Invalid value 'tree'", await host.Error("list_test_folders", new() { ["folderType"] = "tree" }));
        // The suite id is random, so getting "Invalid mode" shows the mode is checked before the
        // suite is looked up.
        Assert.Contains("Invalid mode", await host.Error("manage_test_data_set", new() { ["action"] = "import", ["testSuiteId"] = Guid.NewGuid().ToString(), ["name"] = "n", ["columnsJson"] = "[\"a\"]", ["rowsJson"] = "[]", ["mode"] = "merge" }));
    }
}
