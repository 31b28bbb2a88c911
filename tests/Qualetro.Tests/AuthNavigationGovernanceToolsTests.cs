using System.Text.Json;
using Xunit;

namespace Qualetro.Tests;

/// <summary>
/// The tools of AuthTools, NavigationTools, ApiDesignInsightTools and GovernanceTools, through the
/// one shared server. Every test deletes the environment, suite or spec it made.
/// </summary>
[Collection(McpServerFixture.Collection)]
public class AuthNavigationGovernanceToolsTests(McpServerFixture server)
{
    /// <summary>
    /// Both operations lack a summary and declare only a 200 response with no headers. The lint,
    /// header-policy and breaking-change tests below rely on that. The title "Shop" is rewritten
    /// per import by WithSpec.
    /// </summary>
    private const string TwoPaths = """
        openapi: 3.0.3
        info: { title: Shop, version: 1.0.0 }
        paths:
          /users/{id}:
            get:
              parameters: [ { name: id, in: path, required: true, schema: { type: string } } ]
              responses: { '200': { description: ok } }
          /orders:
            get:
              responses: { '200': { description: ok } }
        """;

    /// <summary>
    /// Fails the test when the tool reports an error. The message carries the tool name and its
    /// JSON answer, so a failure shows what the server said.
    /// </summary>
    private async Task<JsonElement> Ok(string tool, Dictionary<string, object?>? args = null)
    {
        var (json, isError) = await server.Call(tool, args);
        Assert.False(isError, $"{tool}: {json}");
        return json;
    }

    /// <summary>
    /// The inverse of Ok. It returns the error text so callers can check which argument the error
    /// names.
    /// </summary>
    private async Task<string> Error(string tool, Dictionary<string, object?>? args = null)
    {
        var (json, isError) = await server.Call(tool, args);
        Assert.True(isError, $"{tool}: {json}");
        return json.ToString();
    }

    /// <summary>
    /// Throws if the property is absent. Tools differ in the key they return the id under, hence
    /// the optional name.
    /// </summary>
    private static string Id(JsonElement json, string name = "id") => json.GetProperty(name).GetString()!;

    private async Task WithEnvironment(Func<string, Task> body)
    {
        // Eight hex characters of a new GUID keep each environment's name distinct on the one
        // shared server.
        var envId = Id(await Ok("create_environment", new() { ["name"] = "Env " + Guid.NewGuid().ToString("N")[..8], ["type"] = "custom" }));
        // Cleanup uses Call rather than Ok, so a failing delete is ignored and cannot hide the
        // body's own assertion failure.
        try { await body(envId); }
        finally { await server.Call("delete_environment", new() { ["environmentId"] = envId }); }
    }

    private async Task WithSuite(Func<string, Task> body)
    {
        var suiteId = Id(await Ok("create_test_suite", new() { ["name"] = "Suite " + Guid.NewGuid().ToString("N")[..8] }));
        try { await body(suiteId); }
        finally { await server.Call("delete_test_suite", new() { ["testSuiteId"] = suiteId }); }
    }

    /// <summary>Runs <paramref name="body"/> on a spec imported from <see cref="TwoPaths"/> and its first version, then deletes it.</summary>
    private async Task WithSpec(Func<string, string, Task> body, string title = "Shop")
    {
        // The import answers with "specificationId", not "id". The full GUID after the title keeps
        // every import distinct, and the search test relies on this for its single match.
        var specId = Id(await Ok("import_spec", new() { ["content"] = TwoPaths.Replace("Shop", title + " " + Guid.NewGuid().ToString("N")) }), "specificationId");
        try
        {
            // The import made exactly one version, so versions[0] is it.
            var versionId = Id((await Ok("get_spec", new() { ["specId"] = specId })).GetProperty("versions")[0]);
            await body(specId, versionId);
        }
        finally { await server.Call("delete_spec", new() { ["specId"] = specId }); }
    }

    // ── AuthTools ────────────────────────────────────────────────────────────────

    [Fact]
    public async Task Get_environment_auth_tells_unset_from_set_and_masks_secrets() => await WithEnvironment(async envId =>
    {
        // Before any set, the answer must say "not configured" rather than fail.
        Assert.False((await Ok("get_environment_auth", new() { ["environmentId"] = envId })).GetProperty("configured").GetBoolean());
        await Ok("set_environment_auth", new() { ["environmentId"] = envId, ["type"] = "bearer", ["token"] = "s3cr3t-token" });
        var auth = await Ok("get_environment_auth", new() { ["environmentId"] = envId });
        Assert.Equal("bearer", auth.GetProperty("authType").GetString());
        // The whole response is searched, so the token may not leak through any field, not only
        // the auth one.
        Assert.DoesNotContain("s3cr3t-token", auth.ToString());
    });

    [Fact]
    public async Task Set_environment_auth_upserts_keeps_variable_references_and_refuses_unknown_types() => await WithEnvironment(async envId =>
    {
        await Ok("set_environment_auth", new() { ["environmentId"] = envId, ["type"] = "basic", ["username"] = "u", ["password"] = "p" });
        // A second set with another type replaces the first. The returned authType is the new one.
        var saved = await Ok("set_environment_auth", new() { ["environmentId"] = envId, ["type"] = "apiKey", ["keyName"] = "X-Key", ["keyValue"] = "{{apiKey}}" });
        Assert.Equal("apiKey", saved.GetProperty("authType").GetString());
        // A "{{name}}" variable reference is stored and read back as written, not masked like a
        // secret.
        Assert.Contains("{{apiKey}}", (await Ok("get_environment_auth", new() { ["environmentId"] = envId })).ToString());
        // The type match is case-sensitive: "Basic" counts as unknown. The refusal must point to
        // advancedConfigJson.
        Assert.Contains("advancedConfigJson", await Error("set_environment_auth", new() { ["environmentId"] = envId, ["type"] = "Basic" }));
        // advancedConfigJson alone, without a type, is refused as well.
        await Error("set_environment_auth", new() { ["environmentId"] = envId, ["advancedConfigJson"] = "{\"token\":\"x\"}" });
    });

    [Fact]
    public async Task Delete_environment_auth_removes_it() => await WithEnvironment(async envId =>
    {
        // Even type "none" is a configuration, so the delete has something to remove and reports
        // "deleted".
        await Ok("set_environment_auth", new() { ["environmentId"] = envId, ["type"] = "none" });
        Assert.Equal("deleted", (await Ok("delete_environment_auth", new() { ["environmentId"] = envId })).GetProperty("action").GetString());
        Assert.False((await Ok("get_environment_auth", new() { ["environmentId"] = envId })).GetProperty("configured").GetBoolean());
    });

    [Fact]
    public async Task Set_suite_auth_overrides_and_goes_back_to_inherit() => await WithSuite(async suiteId =>
    {
        // Here "Override" in capitals is accepted. An overriding suite reports its mode as
        // "custom".
        var set = await Ok("set_suite_auth", new() { ["testSuiteId"] = suiteId, ["authMode"] = "Override", ["type"] = "bearer", ["token"] = "t" });
        Assert.Equal(("bearer", "custom"), (set.GetProperty("authType").GetString(), set.GetProperty("authMode").GetString()));
        var inherit = await Ok("set_suite_auth", new() { ["testSuiteId"] = suiteId, ["authMode"] = "inherit" });
        Assert.Equal("inherit", inherit.GetProperty("authMode").GetString());
        // An unknown mode is refused, and the error names authMode.
        Assert.Contains("authMode", await Error("set_suite_auth", new() { ["testSuiteId"] = suiteId, ["authMode"] = "replace" }));
        // Override without a type is refused.
        await Error("set_suite_auth", new() { ["testSuiteId"] = suiteId, ["authMode"] = "override" });
    });

    [Fact]
    public async Task Set_testcase_auth_overrides_the_suite_auth() => await WithSuite(async suiteId =>
    {
        var caseId = Id(await Ok("create_test_case", new() { ["testSuiteId"] = suiteId, ["name"] = "c" }));
        // The suite gets a bearer config first, so the case's basic config shows an override
        // rather than an inherited value.
        await Ok("set_suite_auth", new() { ["testSuiteId"] = suiteId, ["authMode"] = "override", ["type"] = "bearer", ["token"] = "t" });
        var set = await Ok("set_testcase_auth", new() { ["testCaseId"] = caseId, ["authMode"] = "override", ["type"] = "basic", ["username"] = "u", ["password"] = "p" });
        Assert.Equal(("basic", "custom"), (set.GetProperty("authType").GetString(), set.GetProperty("authMode").GetString()));
        var inherit = await Ok("set_testcase_auth", new() { ["testCaseId"] = caseId, ["authMode"] = "inherit" });
        Assert.Equal("inherit", inherit.GetProperty("authMode").GetString());
    });

    // ── NavigationTools ──────────────────────────────────────────────────────────

    [Fact]
    public async Task Get_dashboard_counts_the_project_specs_and_environments()
    {
        // The counts are compared with this reading, not with fixed numbers, because the shared
        // server holds the fixture's data too. Tests in one xUnit collection do not run in
        // parallel, so only this test changes the counts in between.
        var before = await Ok("get_dashboard");
        Assert.Equal("Fixture Project", before.GetProperty("project").GetProperty("name").GetString());
        // Nested so that the environment and the spec both exist at the second reading.
        await WithEnvironment(async _ => await WithSpec(async (_, _) =>
        {
            var after = await Ok("get_dashboard");
            Assert.Equal(before.GetProperty("specCount").GetInt32() + 1, after.GetProperty("specCount").GetInt32());
            Assert.Equal(before.GetProperty("environmentCount").GetInt32() + 1, after.GetProperty("environmentCount").GetInt32());
        }));
    }

    [Fact]
    public async Task Search_finds_specs_by_name_and_endpoints_by_path() => await WithSpec(async (specId, _) =>
    {
        // Matches the start of the title "Zebrashop <guid>". Single holds only while earlier specs
        // with that title were deleted.
        var bySpec = await Ok("search", new() { ["query"] = "Zebrashop" });
        Assert.Equal(specId, Id(Assert.Single(bySpec.GetProperty("specs").EnumerateArray())));
        var byPath = await Ok("search", new() { ["query"] = "/orders" });
        Assert.Contains(byPath.GetProperty("endpoints").EnumerateArray(), e => e.GetProperty("path").GetString() == "/orders");
    }, "Zebrashop");

    // ── ApiDesignInsightTools ────────────────────────────────────────────────────

    [Fact]
    public async Task List_promotions_is_empty_for_an_unpromoted_spec() => await WithSpec(async (specId, _) =>
    {
        // An existing but unpromoted spec gives total 0.
        Assert.Equal(0, (await Ok("list_promotions", new() { ["specId"] = specId })).GetProperty("total").GetInt32());
        // An unknown spec is an error here, unlike get_audit_log, which answers with an empty
        // list.
        await Error("list_promotions", new() { ["specId"] = Guid.NewGuid().ToString() });
    });

    [Fact]
    public async Task List_artifact_sync_reviews_lists_the_project_reviews()
    {
        var reviews = await Ok("list_artifact_sync_reviews");
        // total must equal the number of items returned.
        Assert.Equal(reviews.GetProperty("items").GetArrayLength(), reviews.GetProperty("total").GetInt32());
    }

    [Fact]
    public async Task Get_audit_log_traces_a_spec_changes() => await WithSpec(async (specId, versionId) =>
    {
        // Creating through a tool is what makes the audit entry's actorType "mcp".
        var endpointId = Id(await Ok("create_endpoint", new() { ["specId"] = specId, ["versionId"] = versionId, ["path"] = "/audited", ["method"] = "post" }));
        // Filtering by the endpoint's id leaves exactly its creation entry.
        var entry = Assert.Single((await Ok("get_audit_log", new() { ["specId"] = specId, ["entityId"] = endpointId })).GetProperty("items").EnumerateArray());
        Assert.Equal(("created", "mcp"), (entry.GetProperty("action").GetString(), entry.GetProperty("actorType").GetString()));
        // A dateFrom that is not a date is refused, and the error names the parameter.
        Assert.Contains("dateFrom", await Error("get_audit_log", new() { ["dateFrom"] = "yesterday" }));
    });

    [Fact]
    public async Task Get_audit_log_of_an_unknown_spec_is_empty() => await WithSpec(async (specId, versionId) =>
    {
        // The log is not empty overall, so the 0 below comes from the spec filter alone.
        await Ok("create_endpoint", new() { ["specId"] = specId, ["versionId"] = versionId, ["path"] = "/unlisted", ["method"] = "get" });
        Assert.Equal(0, (await Ok("get_audit_log", new() { ["specId"] = Guid.NewGuid().ToString() })).GetProperty("totalCount").GetInt32());
    });

    // ── GovernanceTools ──────────────────────────────────────────────────────────

    [Fact]
    public async Task Lint_spec_reports_style_guide_violations() => await WithSpec(async (specId, _) =>
    {
        var violations = (await Ok("lint_spec", new() { ["specId"] = specId })).GetProperty("violations").EnumerateArray().ToList();
        // Violation paths are written as uppercase method, a space, then the path.
        Assert.Contains(violations, v => v.GetProperty("ruleId").GetString() == "must-have-operation-summary" && v.GetProperty("path").GetString() == "GET /orders");
        await Error("lint_spec", new() { ["specId"] = Guid.NewGuid().ToString() });
    });

    [Fact]
    public async Task Get_style_guide_rules_lists_the_built_in_rules()
    {
        var rules = await Ok("get_style_guide_rules");
        // Requires at least one rule, so the equality below cannot pass as 0 == 0.
        Assert.True(rules.GetProperty("totalCount").GetInt32() > 0, rules.ToString());
        Assert.Equal(rules.GetProperty("rules").GetArrayLength(), rules.GetProperty("totalCount").GetInt32());
    }

    [Fact]
    public async Task Get_header_policies_resolves_an_endpoint_headers() => await WithSpec(async (specId, versionId) =>
    {
        // Either endpoint will do: both declare a 200 response without headers.
        var endpointId = Id((await Ok("list_endpoints", new() { ["specId"] = specId, ["versionId"] = versionId })).GetProperty("endpoints")[0]);
        var headers = await Ok("get_header_policies", new() { ["specId"] = specId, ["endpointId"] = endpointId });
        // The "200" key is present even when it lists no headers.
        Assert.Equal(0, headers.GetProperty("headersByStatusCode").GetProperty("200").GetArrayLength());
        await Error("get_header_policies", new() { ["specId"] = specId, ["endpointId"] = Guid.NewGuid().ToString() });
    });

    [Fact]
    public async Task Get_versioning_strategy_reads_what_was_set() => await WithSpec(async (specId, _) =>
    {
        // An unset strategy reads as JSON null, not as an error.
        Assert.Equal(JsonValueKind.Null, (await Ok("get_versioning_strategy", new() { ["specId"] = specId })).GetProperty("strategy").ValueKind);
        await Ok("set_versioning_strategy", new() { ["specId"] = specId, ["strategyType"] = "queryParam", ["parameterName"] = "api-version" });
        var strategy = (await Ok("get_versioning_strategy", new() { ["specId"] = specId })).GetProperty("strategy");
        Assert.Equal(("queryParam", "api-version"), (strategy.GetProperty("strategyType").GetString(), strategy.GetProperty("parameterName").GetString()));
    });

    [Fact]
    public async Task Set_versioning_strategy_updates_and_refuses_an_unknown_type() => await WithSpec(async (specId, _) =>
    {
        await Ok("set_versioning_strategy", new() { ["specId"] = specId, ["strategyType"] = "urlPath", ["parameterName"] = "v", ["urlPattern"] = "/v{major}" });
        // The second set replaces the urlPath strategy: type, parameter name and strictMode all
        // come from this call.
        var updated = await Ok("set_versioning_strategy", new() { ["specId"] = specId, ["strategyType"] = "header", ["parameterName"] = "Api-Version", ["strictMode"] = true });
        var strategy = updated.GetProperty("strategy");
        Assert.Equal(("header", "Api-Version", true), (strategy.GetProperty("strategyType").GetString(), strategy.GetProperty("parameterName").GetString(), strategy.GetProperty("strictMode").GetBoolean()));
        // An unknown type is refused, and the error names strategyType.
        Assert.Contains("strategyType", await Error("set_versioning_strategy", new() { ["specId"] = specId, ["strategyType"] = "cookie", ["parameterName"] = "v" }));
        // An unknown defaultBehavior is refused, and the error names it.
        Assert.Contains("defaultBehavior", await Error("set_versioning_strategy", new() { ["specId"] = specId, ["strategyType"] = "header", ["parameterName"] = "v", ["defaultBehavior"] = "oldest" }));
    });

    [Fact]
    public async Task Get_breaking_changes_classifies_a_removed_endpoint_as_breaking() => await WithSpec(async (specId, v1) =>
    {
        // createEmpty leaves v2 without endpoints. Both v1 endpoints count as removed, so
        // breakingCount is 2.
        var v2 = Id(await Ok("create_version", new() { ["specId"] = specId, ["versionNumber"] = "2.0.0", ["createEmpty"] = true }));
        var changes = await Ok("get_breaking_changes", new() { ["specId"] = specId, ["sourceVersionId"] = v1, ["targetVersionId"] = v2 });
        Assert.Equal(2, changes.GetProperty("breakingCount").GetInt32());
        // Here the method is written "Get", unlike lint's "GET /orders".
        Assert.Contains(changes.GetProperty("classifiedChanges").EnumerateArray(), c =>
            c.GetProperty("ruleId").GetString() == "endpoint-removed" && c.GetProperty("affectedEntity").GetString() == "Get /orders");
    });
}
