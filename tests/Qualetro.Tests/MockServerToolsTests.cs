using System.Text.Json;
using Xunit;

namespace Qualetro.Tests;

/// <summary>The tools of MockServerTools, through the one shared server (the fixture's project holds one mock server).</summary>
[Collection(McpServerFixture.Collection)]
public class MockServerToolsTests(McpServerFixture server)
{
    /// <summary>
    /// On failure the message shows the tool and the JSON it answered.
    /// </summary>
    private async Task<JsonElement> Ok(string tool, Dictionary<string, object?>? args = null)
    {
        var (json, isError) = await server.Call(tool, args);
        Assert.False(isError, $"{tool}: {json}");
        return json;
    }

    private async Task<string> Error(string tool, Dictionary<string, object?>? args = null)
    {
        var (json, isError) = await server.Call(tool, args);
        Assert.True(isError, $"{tool}: {json}");
        // Falls back to the whole JSON when the answer has no "error" property.
        return json.TryGetProperty("error", out var error) ? error.GetString()! : json.ToString();
    }

    /// <summary>The project's mock server: the one there is, else a new one by create_mock_server.</summary>
    private async Task<string> MockServerId()
    {
        // Without an "id" the project has no mock server (get_mock_server then answers status
        // not_found).
        var current = await Ok("get_mock_server");
        if (current.TryGetProperty("id", out var id)) return id.GetString()!;
        // A project holds at most one mock server, so tests reuse it whenever it exists.
        return (await Ok("create_mock_server", new() { ["name"] = "Fixture Mock" })).GetProperty("id").GetString()!;
    }

    /// <summary>
    /// A null method is passed through as given; the response body is always {"ok":true}.
    /// </summary>
    private async Task<string> NewRule(string ms, string path, string? method = "get") =>
        (await Ok("create_mock_rule", new()
        {
            ["mockServerId"] = ms, ["name"] = "Rule " + path, ["pathPattern"] = path, ["method"] = method,
            ["responseBody"] = "{\"ok\":true}",
        })).GetProperty("id").GetString()!;

    /// <summary>
    /// Only the items of the returned page are searched.
    /// </summary>
    private static bool HasId(JsonElement list, string id) =>
        list.GetProperty("items").EnumerateArray().Any(i => i.GetProperty("id").GetString() == id);

    [Fact]
    public async Task Create_mock_server_makes_one_per_project()
    {
        // Any existing server is deleted first, because a second create is refused, as the last
        // assertion shows.
        var existing = await Ok("get_mock_server");
        if (existing.TryGetProperty("id", out var old))
            await Ok("delete_mock_server", new() { ["mockServerId"] = old.GetString() });

        var created = await Ok("create_mock_server", new() { ["name"] = "Orders Mock" });
        Assert.Equal("Orders Mock", created.GetProperty("name").GetString());
        Assert.False(string.IsNullOrEmpty(created.GetProperty("mockCode").GetString()), created.ToString());
        Assert.True(created.GetProperty("isActive").GetBoolean());

        Assert.Contains("mock", await Error("create_mock_server"), StringComparison.OrdinalIgnoreCase);
    }

    [Fact]
    public async Task Get_mock_server_with_stats_counts_its_rules()
    {
        var ms = await MockServerId();
        // The path is new each run, so this rule is always added. The total is only bounded below
        // because other tests add rules to the same server.
        await NewRule(ms, "/stats/" + Guid.NewGuid().ToString("N"));
        var got = await Ok("get_mock_server", new() { ["includeStats"] = true });
        Assert.Equal(ms, got.GetProperty("id").GetString());
        var rules = got.GetProperty("stats").GetProperty("rules");
        Assert.True(rules.GetProperty("total").GetInt32() >= 1, got.ToString());
        Assert.Equal(got.GetProperty("ruleCount").GetInt32(), rules.GetProperty("total").GetInt32());
    }

    [Fact]
    public async Task Delete_mock_server_leaves_the_project_without_one()
    {
        var ms = await MockServerId();
        // After this, the next MockServerId call creates a fresh server.
        var deleted = await Ok("delete_mock_server", new() { ["mockServerId"] = ms });
        Assert.Equal("deleted", deleted.GetProperty("status").GetString());
        Assert.Equal("not_found", (await Ok("get_mock_server")).GetProperty("status").GetString());
    }

    [Fact]
    public async Task Create_mock_rule_and_list_it_refusing_an_unknown_method()
    {
        var ms = await MockServerId();
        // " Post ", with spaces and mixed case, is accepted as a method.
        var created = await Ok("create_mock_rule", new()
        {
            ["mockServerId"] = ms, ["name"] = "Create order", ["pathPattern"] = "/orders/*", ["method"] = " Post ",
            ["responseStatusCode"] = 201, ["responseBody"] = "{\"id\":1}",
        });
        Assert.Equal(201, created.GetProperty("responseStatusCode").GetInt32());
        Assert.Equal("{\"id\":1}", created.GetProperty("responseBody").GetString());

        // A take of 500 is answered as 100, the largest page.
        var list = await Ok("list_mock_rules", new() { ["mockServerId"] = ms, ["take"] = 500 });
        Assert.True(HasId(list, created.GetProperty("id").GetString()!), list.ToString());
        Assert.Equal(100, list.GetProperty("take").GetInt32());

        Assert.Contains("Invalid HTTP method 'fetch'", await Error("create_mock_rule", new()
        {
            ["mockServerId"] = ms, ["name"] = "Bad", ["pathPattern"] = "/bad", ["method"] = "fetch",
        }));
    }

    [Fact]
    public async Task Update_mock_rule_changes_and_deactivates_it()
    {
        var ms = await MockServerId();
        var rule = await NewRule(ms, "/update/" + Guid.NewGuid().ToString("N"));
        var updated = await Ok("update_mock_rule", new()
        {
            ["ruleId"] = rule, ["name"] = "Renamed", ["pathPattern"] = "/renamed", ["priority"] = 5,
            ["isActive"] = false, ["responseStatusCode"] = 404, ["method"] = "delete",
        });
        Assert.Equal("Renamed", updated.GetProperty("name").GetString());
        Assert.False(updated.GetProperty("isActive").GetBoolean());
        Assert.Equal(404, updated.GetProperty("responseStatusCode").GetInt32());
        Assert.Equal(5, updated.GetProperty("priority").GetInt32());
    }

    [Fact]
    public async Task Delete_mock_rule_removes_it_from_the_list()
    {
        var ms = await MockServerId();
        var rule = await NewRule(ms, "/delete/" + Guid.NewGuid().ToString("N"));
        await Ok("delete_mock_rule", new() { ["ruleId"] = rule });
        Assert.False(HasId(await Ok("list_mock_rules", new() { ["mockServerId"] = ms, ["take"] = 100 }), rule));
    }

    [Fact]
    public async Task Generate_rules_from_spec_makes_one_rule_an_endpoint_then_skips_them()
    {
        // The spec holds two endpoints, GET /pets and DELETE /pets/{id}, which gives
        // totalEndpoints 2.
        var ms = await MockServerId();
        var spec = await Ok("import_spec", new()
        {
            ["content"] = """
                openapi: 3.0.3
                info: { title: Pets, version: 1.0.0 }
                paths:
                  /pets:
                    get:
                      responses:
                        '200':
                          description: ok
                          content:
                            application/json:
                              schema:
                                type: array
                                items: { type: object, properties: { name: { type: string }, email: { type: string } } }
                  /pets/{id}:
                    delete:
                      parameters: [ { name: id, in: path, required: true, schema: { type: string } } ]
                      responses: { '204': { description: gone } }
                """,
        });
        var specId = spec.GetProperty("specificationId").GetString();
        var first = await Ok("generate_rules_from_spec", new() { ["specId"] = specId });
        Assert.Equal(2, first.GetProperty("totalEndpoints").GetInt32());
        Assert.Equal(2, first.GetProperty("rulesCreated").GetInt32());
        // A second generation skips both endpoints that already have rules and creates nothing.
        var again = await Ok("generate_rules_from_spec", new() { ["specId"] = specId });
        Assert.Equal(0, again.GetProperty("rulesCreated").GetInt32());
        Assert.Equal(2, again.GetProperty("rulesSkipped").GetInt32());
        var list = await Ok("list_mock_rules", new() { ["mockServerId"] = ms, ["take"] = 100 });
        // The path template keeps its braces as the rule's pattern.
        Assert.Contains(list.GetProperty("items").EnumerateArray(), r => r.GetProperty("pathPattern").GetString() == "/pets/{id}");
        var pets = first.GetProperty("createdRules").EnumerateArray().Single(r => r.GetProperty("path").GetString() == "/pets").GetProperty("id").GetString();
        // previewOnly returns the new body without saving it (applied false).
        var regen = await Ok("manage_mock_rule_ops", new() { ["action"] = "regenerate", ["ruleId"] = pets, ["previewOnly"] = true });
        Assert.False(regen.GetProperty("applied").GetBoolean());
        // The generated body's placeholders are ones the renderer knows.
        var rendered = (await Ok("preview_smart_mock", new() { ["responseBody"] = regen.GetProperty("newBody").GetString() }))
            .GetProperty("renderedBody").GetString()!;
        // The preview of an array schema renders an array whose elements carry an email containing
        // "@".
        Assert.All(JsonDocument.Parse(rendered).RootElement.EnumerateArray(), p => Assert.Contains("@", p.GetProperty("email").GetString()));
        Assert.Equal(2, (await Ok("manage_mock_rule_ops", new() { ["action"] = "bulk_regenerate" })).GetProperty("rulesRegenerated").GetInt32());
    }

    [Fact]
    public async Task Generated_rule_body_of_a_3_1_schema_keeps_the_fields_beside_a_nullable_one()
    {
        // This makes sure a mock server exists for the generated rule.
        await MockServerId();
        var spec = await Ok("import_spec", new()
        {
            ["content"] = """
                openapi: 3.1.0
                info: { title: Owners, version: 1.0.0 }
                paths:
                  /owners:
                    get:
                      responses:
                        '200':
                          description: ok
                          content:
                            application/json:
                              schema: { type: object, properties: { email: { type: string }, nickname: { type: [string, 'null'] } } }
                """,
        });
        // The 3.1 type array [string, 'null'] on nickname must not cost the body its email field.
        var specId = spec.GetProperty("specificationId").GetString();
        try
        {
            var created = await Ok("generate_rules_from_spec", new() { ["specId"] = specId });
            var rule = created.GetProperty("createdRules")[0].GetProperty("id").GetString();
            var body = (await Ok("manage_mock_rule_ops", new() { ["action"] = "regenerate", ["ruleId"] = rule, ["previewOnly"] = true }))
                .GetProperty("newBody").GetString()!;
            // The rule is deleted before the assertion so that a failure does not leave it behind.
            await Ok("delete_mock_rule", new() { ["ruleId"] = rule });
            Assert.True(JsonDocument.Parse(body).RootElement.TryGetProperty("email", out _), body);
        }
        finally { await server.Call("delete_spec", new() { ["specId"] = specId }); }
    }

    [Fact]
    public async Task Get_request_logs_of_a_fresh_server_is_empty_and_an_unknown_log_is_an_error()
    {
        var ms = await MockServerId();
        // take 0 is answered as 1, the smallest page. No test sends requests to the mock server,
        // so the count is 0.
        var logs = await Ok("get_request_logs", new() { ["mockServerId"] = ms, ["take"] = 0 });
        Assert.Equal(0, logs.GetProperty("totalCount").GetInt32());
        Assert.Equal(1, logs.GetProperty("take").GetInt32());
        // An unknown logId is an error, not an empty result.
        await Error("get_request_logs", new() { ["mockServerId"] = ms, ["logId"] = Guid.NewGuid().ToString() });
    }

    [Fact]
    public async Task Clear_request_logs_answers_cleared()
    {
        var ms = await MockServerId();
        Assert.Equal("cleared", (await Ok("clear_request_logs", new() { ["mockServerId"] = ms })).GetProperty("status").GetString());
        Assert.Equal(0, (await Ok("get_request_logs", new() { ["mockServerId"] = ms })).GetProperty("totalCount").GetInt32());
    }

    [Fact]
    public async Task Test_smart_mock_matches_an_email_field()
    {
        var ms = await MockServerId();
        var result = await Ok("test_smart_mock", new() { ["mockServerId"] = ms, ["fieldName"] = "email", ["schemaType"] = "string" });
        Assert.Contains("email", result.ToString(), StringComparison.OrdinalIgnoreCase);
        Assert.Contains("@", result.ToString());
    }

    [Fact]
    public async Task Preview_smart_mock_renders_faker_placeholders()
    {
        // {{faker.internet.email}} must be replaced, leaving no "{{" in the output.
        var rendered = (await Ok("preview_smart_mock", new() { ["responseBody"] = "{\"mail\":\"{{faker.internet.email}}\"}" }))
            .GetProperty("renderedBody").GetString()!;
        Assert.DoesNotContain("{{", rendered);
        Assert.Contains("@", JsonDocument.Parse(rendered).RootElement.GetProperty("mail").GetString());
    }

    [Fact]
    public async Task Org_smart_mock_rule_is_created_listed_updated_toggled_and_deleted()
    {
        // Only the condition, faker type and category are given. The assertions below show the
        // defaults: exact match, any data type, sort order 0.
        var created = await Ok("manage_org_smart_mock_rule", new()
        {
            ["action"] = "create", ["conditionDetails"] = "*_sku", ["fakerType"] = "uuid", ["category"] = "misc",
        });
        var id = created.GetProperty("id").GetString()!;
        var list = await Ok("list_org_smart_mock_rules", new() { ["category"] = "misc" });
        var item = list.GetProperty("items").EnumerateArray().Single(i => i.GetProperty("id").GetString() == id);
        Assert.Equal("*_sku", item.GetProperty("conditionDetails").GetString());
        // The comparison ignores case, so the enum values pass in either casing.
        Assert.Equal("exact any 0", $"{item.GetProperty("conditionType")} {item.GetProperty("dataType")} {item.GetProperty("sortOrder")}", ignoreCase: true);

        var updated = await Ok("manage_org_smart_mock_rule", new() { ["action"] = "update", ["ruleId"] = id, ["fakerType"] = "email" });
        Assert.Equal("email", updated.GetProperty("fakerType").GetString());
        await Ok("manage_org_smart_mock_rule", new() { ["action"] = "toggle", ["ruleId"] = id, ["isEnabled"] = false });
        // This list is read without a category filter, and the rule is still found.
        list = await Ok("list_org_smart_mock_rules");
        item = list.GetProperty("items").EnumerateArray().Single(i => i.GetProperty("id").GetString() == id);
        Assert.False(item.GetProperty("isEnabled").GetBoolean());
        // Toggling does not touch conditionDetails.
        Assert.Equal("*_sku", item.GetProperty("conditionDetails").GetString());

        await Ok("manage_org_smart_mock_rule", new() { ["action"] = "delete", ["ruleId"] = id });
        Assert.False(HasId(await Ok("list_org_smart_mock_rules"), id));
        // A create without fakerType is refused, and the message names it.
        Assert.Contains("fakerType", await Error("manage_org_smart_mock_rule", new() { ["action"] = "create", ["conditionDetails"] = "x", ["category"] = "misc" }));
    }

    [Fact]
    public async Task Org_builtin_rule_toggled_off_shows_as_an_override()
    {
        var list = await Ok("list_org_builtin_rules", new() { ["category"] = "internet" });
        Assert.True(list.GetProperty("totalCount").GetInt32() > 0, list.ToString());
        var rule = list.GetProperty("items")[0];
        var key = rule.GetProperty("ruleKey").GetString();
        // A built-in rule is addressed by condition type, data type and details, not by ruleKey.
        // ToString passes the values whatever their JSON kind.
        var args = new Dictionary<string, object?>
        {
            ["action"] = "toggle", ["conditionType"] = rule.GetProperty("conditionType").ToString(),
            ["dataType"] = rule.GetProperty("dataType").ToString(),
            ["conditionDetails"] = rule.GetProperty("conditionDetails").GetString(), ["isEnabled"] = false,
        };
        await Ok("manage_org_builtin_rules", args);
        var after = (await Ok("list_org_builtin_rules", new() { ["category"] = "internet" })).GetProperty("items")
            .EnumerateArray().Single(i => i.GetProperty("ruleKey").GetString() == key);
        Assert.False(after.GetProperty("isEnabled").GetBoolean());
        Assert.True(after.GetProperty("hasOrgOverride").GetBoolean());

        // The same arguments with true turn the built-in rule back on for other tests in the
        // shared organization.
        args["isEnabled"] = true;
        await Ok("manage_org_builtin_rules", args);
        // bulk_toggle with an empty array is refused.
        Assert.Contains("non-empty", await Error("manage_org_builtin_rules", new() { ["action"] = "bulk_toggle", ["rulesJson"] = "[]" }));
    }

    [Fact]
    public async Task Org_mock_defaults_are_updated_and_read_back()
    {
        // Read first so the check below can confirm that a partial update leaves defaultTimeFormat
        // unchanged.
        var before = await Ok("get_org_mock_defaults");
        var updated = await Ok("update_org_mock_defaults", new() { ["fakerLocale"] = "de", ["defaultTimeZone"] = "Europe/Berlin" });
        Assert.Equal("updated", updated.GetProperty("status").GetString());
        var after = await Ok("get_org_mock_defaults");
        Assert.Equal("de", after.GetProperty("fakerLocale").GetString());
        Assert.Equal("Europe/Berlin", after.GetProperty("defaultTimeZone").GetString());
        Assert.Equal(before.GetProperty("defaultTimeFormat").ToString(), after.GetProperty("defaultTimeFormat").ToString());
        await Ok("update_org_mock_defaults", new() { ["fakerLocale"] = "en", ["defaultTimeZone"] = "UTC" });
    }

    [Fact]
    public async Task Get_mock_usage_reads_each_view_and_refuses_another()
    {
        var current = await Ok("get_mock_usage");
        // used is 0 because no test sends requests to a mock server.
        Assert.Equal(0, current.GetProperty("used").GetInt64());
        // The history answers one entry for each requested month: 3 asked, 3 returned.
        Assert.Equal(3, (await Ok("get_mock_usage", new() { ["view"] = "history", ["months"] = 3 })).GetProperty("months").GetArrayLength());
        Assert.Equal(0, (await Ok("get_mock_usage", new() { ["view"] = "breakdown" })).GetProperty("totalUsed").GetInt64());
        Assert.Contains("Invalid view", await Error("get_mock_usage", new() { ["view"] = "weekly" }));
    }

    [Fact]
    public async Task Update_mock_server_keeps_omitted_values_and_rejects_unknown_reset_flags()
    {
        await MockServerId();
        // Fields left out of an update keep their values, as the reads below show.
        var updated = await Ok("update_mock_server", new() { ["name"] = "Renamed Mock", ["corsEnabled"] = true, ["fakerLocale"] = "fr" });
        Assert.Equal("Renamed Mock", updated.GetProperty("name").GetString());
        var got = await Ok("get_mock_server");
        Assert.True(got.GetProperty("corsEnabled").GetBoolean());
        Assert.Equal("fr", got.GetProperty("fakerLocale").GetString());

        // Only the locale is reset; the name stays.
        await Ok("update_mock_server", new() { ["resetToOrgDefault"] = "faker_locale" });
        got = await Ok("get_mock_server");
        Assert.Equal("Renamed Mock", got.GetProperty("name").GetString());
        // After the reset the locale follows the organization default, not the "fr" set above.
        Assert.NotEqual("fr", got.GetProperty("fakerLocale").GetString());
        // "locale" is not a known reset flag ("faker_locale" is), and the message names it.
        Assert.Contains("locale", await Error("update_mock_server", new() { ["resetToOrgDefault"] = "locale" }));
    }

    [Fact]
    public async Task Regenerate_mock_server_token_issues_a_new_token_each_time()
    {
        await MockServerId();
        var first = (await Ok("regenerate_mock_server_token")).GetProperty("accessToken").GetString();
        var second = (await Ok("regenerate_mock_server_token")).GetProperty("accessToken").GetString();
        Assert.False(string.IsNullOrEmpty(first));
        Assert.NotEqual(first, second);
    }

    [Fact]
    public async Task Mock_rule_ops_reorder_then_bulk_delete()
    {
        var ms = await MockServerId();
        var a = await NewRule(ms, "/ops/a/" + Guid.NewGuid().ToString("N"));
        var b = await NewRule(ms, "/ops/b/" + Guid.NewGuid().ToString("N"));
        // The comma-separated order b,a gives b the smaller priority number.
        await Ok("manage_mock_rule_ops", new() { ["action"] = "reorder", ["mockServerId"] = ms, ["rulePublicIds"] = $"{b},{a}" });
        var items = (await Ok("list_mock_rules", new() { ["mockServerId"] = ms, ["take"] = 100 })).GetProperty("items").EnumerateArray().ToList();
        int Priority(string id) => items.Single(i => i.GetProperty("id").GetString() == id).GetProperty("priority").GetInt32();
        Assert.True(Priority(b) < Priority(a), $"b {Priority(b)} a {Priority(a)}");

        var deleted = await Ok("manage_mock_rule_ops", new() { ["action"] = "bulk_delete", ["mockServerId"] = ms, ["rulePublicIds"] = $"{a},{b}" });
        Assert.Equal(2, deleted.GetProperty("count").GetInt32());
        // reset_state works on a fresh rule that never held state.
        var reset = await Ok("manage_mock_rule_ops", new() { ["action"] = "reset_state", ["ruleId"] = await NewRule(ms, "/ops/c") });
        Assert.Equal("reset", reset.GetProperty("status").GetString());
    }

    [Fact]
    public async Task Mock_rule_diagnostics_of_a_manual_rule_show_no_drift_and_empty_state()
    {
        var ms = await MockServerId();
        var rule = await NewRule(ms, "/diag/" + Guid.NewGuid().ToString("N"));
        // A rule made by hand has no spec to drift from.
        Assert.False((await Ok("get_mock_rule_diagnostics", new() { ["ruleId"] = rule })).GetProperty("hasDrift").GetBoolean());
        var state = await Ok("get_mock_rule_diagnostics", new() { ["ruleId"] = rule, ["view"] = "state" });
        Assert.Empty(state.GetProperty("state").EnumerateObject());
        Assert.False(state.GetProperty("isStateful").GetBoolean());
        Assert.Contains("Invalid view", await Error("get_mock_rule_diagnostics", new() { ["ruleId"] = rule, ["view"] = "history" }));
    }

    [Fact]
    public async Task Smart_mock_matching_rule_of_a_server_is_created_updated_toggled_and_deleted()
    {
        var ms = await MockServerId();
        // take limits the items, but totalCount counts every built-in rule.
        var builtIn = await Ok("list_smart_mock_matching_rules", new() { ["mockServerId"] = ms, ["isBuiltIn"] = true, ["take"] = 5 });
        Assert.True(builtIn.GetProperty("totalCount").GetInt32() > 0, builtIn.ToString());

        var created = await Ok("manage_smart_mock_matching_rule", new()
        {
            ["action"] = "create", ["mockServerId"] = ms, ["conditionDetails"] = "ref*", ["fakerType"] = "date.past", ["category"] = "date_time",
        });
        var id = created.GetProperty("id").GetString()!;
        // Saved as given (exact, any type, first in order): it matches the field "ref*" only.
        var probe = new Dictionary<string, object?> { ["mockServerId"] = ms, ["fieldName"] = "ref*", ["schemaType"] = "integer" };
        Assert.Equal("ref*", (await Ok("test_smart_mock", probe)).GetProperty("conditionDetails").GetString());
        // "reference" is not matched, because "ref*" was saved as an exact condition. new(probe)
        // copies the dictionary before the field name is replaced.
        Assert.NotEqual("ref*", (await Ok("test_smart_mock", new(probe) { ["fieldName"] = "reference" })).GetProperty("conditionDetails").ToString());
        // An update that sends only a remark keeps the faker type.
        var updated = await Ok("manage_smart_mock_matching_rule", new() { ["action"] = "update", ["mockServerId"] = ms, ["ruleId"] = id, ["remark"] = "dates" });
        Assert.Equal("date.past", updated.GetProperty("fakerType").GetString());
        // Toggle and delete need only the rule id, without mockServerId.
        await Ok("manage_smart_mock_matching_rule", new() { ["action"] = "toggle", ["ruleId"] = id, ["isEnabled"] = false });
        var custom = await Ok("list_smart_mock_matching_rules", new() { ["mockServerId"] = ms, ["isBuiltIn"] = false });
        var item = custom.GetProperty("items").EnumerateArray().Single(i => i.GetProperty("id").GetString() == id);
        Assert.Equal("date_time", item.GetProperty("category").GetString());
        Assert.Equal("dates", item.GetProperty("remark").GetString());
        Assert.False(item.GetProperty("isEnabled").GetBoolean());

        await Ok("manage_smart_mock_matching_rule", new() { ["action"] = "delete", ["ruleId"] = id });
        Assert.False(HasId(await Ok("list_smart_mock_matching_rules", new() { ["mockServerId"] = ms, ["isBuiltIn"] = false }), id));
        // "weather" is not a known category.
        Assert.Contains("Invalid category", await Error("manage_smart_mock_matching_rule", new()
        {
            ["action"] = "create", ["mockServerId"] = ms, ["conditionDetails"] = "x", ["fakerType"] = "y", ["category"] = "weather",
        }));
    }
}
