using System.Text.Json;
using ModelContextProtocol;
using ModelContextProtocol.Protocol;
using Xunit;

namespace Qualetro.Tests;

/// <summary>
/// The prompts (GetPromptAsync) and resources (ReadResourceAsync) of part 006, through the one
/// shared server. Every test deletes the spec, suite, environment or project it made.
/// </summary>
[Collection(McpServerFixture.Collection)]
public class PromptsAndResourcesTests(McpServerFixture server)
{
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
        components:
          schemas:
            User: { type: object, properties: { name: { type: string } } }
        """;

    private async Task<JsonElement> Ok(string tool, Dictionary<string, object?>? args = null)
    {
        var (json, isError) = await server.Call(tool, args);
        Assert.False(isError, $"{tool}: {json}");
        return json;
    }

    /// <summary>The prompt's one user message.</summary>
    private async Task<string> Prompt(string name, Dictionary<string, object?>? args = null)
    {
        var result = await server.Client.GetPromptAsync(name, args);
        var message = Assert.Single(result.Messages);
        Assert.Equal(Role.User, message.Role);
        return Assert.IsType<TextContentBlock>(message.Content).Text;
    }

    private Task Refused(string name, Dictionary<string, object?> args) =>
        Assert.ThrowsAnyAsync<McpException>(() => server.Client.GetPromptAsync(name, args).AsTask());

    private async Task<string> Read(string uri)
    {
        var result = await server.Client.ReadResourceAsync(uri);
        var contents = Assert.IsType<TextResourceContents>(Assert.Single(result.Contents));
        Assert.Equal(uri, contents.Uri);
        return contents.Text;
    }

    private async Task<JsonElement> ReadJson(string uri) => JsonDocument.Parse(await Read(uri)).RootElement;

    /// <summary>Runs <paramref name="body"/> on an imported spec (name, id, first version id), then deletes it.</summary>
    private async Task WithSpec(Func<string, string, string, Task> body)
    {
        var name = "Shop " + Guid.NewGuid().ToString("N");
        var specId = (await Ok("import_spec", new() { ["content"] = TwoPaths.Replace("Shop", name) })).GetProperty("specificationId").GetString()!;
        try
        {
            var versionId = (await Ok("get_spec", new() { ["specId"] = specId })).GetProperty("versions")[0].GetProperty("id").GetString()!;
            await body(name, specId, versionId);
        }
        finally { await server.Call("delete_spec", new() { ["specId"] = specId }); }
    }

    /// <summary>Runs <paramref name="body"/> in a new project set as the context, then deletes it.</summary>
    private async Task WithProject(Func<string, Task> body)
    {
        await server.SetContext(null);
        var projectId = (await Ok("create_project", new() { ["name"] = "PR " + Guid.NewGuid().ToString("N")[..8] })).GetProperty("id").GetString()!;
        try
        {
            await server.SetContext(projectId);
            await body(projectId);
        }
        finally
        {
            await server.SetContext(null);
            await server.Call("delete_project", new() { ["projectId"] = projectId });
            await server.SetContext(server.ProjectId);
        }
    }

    // ── Prompts ──────────────────────────────────────────────────────────────────

    [Fact]
    public async Task Design_api_asks_for_the_described_api_in_the_given_style()
    {
        var text = await Prompt("design_api", new() { ["description"] = "A bookstore API", ["style"] = "GraphQL" });
        Assert.Contains("Design a GraphQL API", text);
        Assert.Contains("A bookstore API", text);
    }

    [Fact]
    public async Task Review_spec_loads_the_spec_and_its_report_and_refuses_an_unknown_spec() => await WithSpec(async (name, specId, _) =>
    {
        var text = await Prompt("review_spec", new() { ["specId"] = specId });
        Assert.Contains($"Review the API specification \"{name}\"", text);
        Assert.Contains("Validation Report", text);
        await Refused("review_spec", new() { ["specId"] = Guid.NewGuid().ToString() });
    });

    [Fact]
    public async Task Fix_violations_loads_the_lint_report() => await WithSpec(async (_, specId, _) =>
    {
        var text = await Prompt("fix_violations", new() { ["specId"] = specId });
        Assert.Contains("Current Violations:\n{", text.ReplaceLineEndings("\n"));
        await Refused("fix_violations", new() { ["specId"] = "not-a-guid" });
    });

    [Fact]
    public async Task Generate_schema_embeds_the_name_and_example()
    {
        var text = await Prompt("generate_schema", new() { ["exampleJson"] = """{"id":1}""", ["schemaName"] = "Order" });
        Assert.Contains("Schema Name: Order", text);
        Assert.Contains("""{"id":1}""", text);
    }

    [Fact]
    public async Task Document_api_lists_the_endpoints_for_the_audience() => await WithSpec(async (name, specId, _) =>
    {
        var text = await Prompt("document_api", new() { ["specId"] = specId, ["audience"] = "manager" });
        Assert.Contains($"\"{name}\" targeting managers/stakeholders", text);
        Assert.Contains("Endpoints (2 total)", text);
        Assert.Contains("/users/{id}", text);
    });

    [Fact]
    public async Task Generate_mock_rules_lists_the_endpoints_and_leaves_out_errors_on_request() => await WithSpec(async (_, specId, _) =>
    {
        Assert.Contains("404 Not Found", await Prompt("generate_mock_rules", new() { ["specId"] = specId }));
        var text = await Prompt("generate_mock_rules", new() { ["specId"] = specId, ["includeErrors"] = false });
        Assert.Contains("Endpoints (2 total)", text);
        Assert.DoesNotContain("404 Not Found", text);
    });

    [Fact]
    public async Task Triage_incidents_loads_the_unresolved_incidents_and_refuses_a_bad_monitor_id()
    {
        Assert.Contains("are unresolved", await Prompt("triage_incidents"));
        await Refused("triage_incidents", new() { ["monitorId"] = "x" });
    }

    [Fact]
    public async Task Onboard_project_summarizes_the_project_and_its_specs() => await WithSpec(async (name, _, _) =>
    {
        var text = await Prompt("onboard_project");
        Assert.Contains("onboarding overview of the project \"Fixture Project\"", text);
        Assert.Contains(name, text);
    });

    [Fact]
    public async Task Generate_tests_lists_the_endpoints_at_the_coverage_level() => await WithSpec(async (_, specId, _) =>
    {
        var text = await Prompt("generate_tests", new() { ["specId"] = specId, ["coverage"] = "thorough" });
        Assert.Contains("Generate thorough test cases", text);
        Assert.Contains("Endpoints (2 total)", text);
        Assert.Contains("Thorough Coverage Requirements", text);
    });

    [Fact]
    public async Task Analyze_test_failures_loads_the_run()
    {
        var environmentId = (await Ok("create_environment", new() { ["name"] = "PR " + Guid.NewGuid().ToString("N")[..8], ["type"] = "custom", ["baseUrl"] = "http://127.0.0.1:9" }))
            .GetProperty("id").GetString()!;
        var suiteId = (await Ok("create_test_suite", new() { ["name"] = "PR " + Guid.NewGuid().ToString("N")[..8] })).GetProperty("id").GetString()!;
        try
        {
            await Ok("create_test_case_with_request", new() { ["testSuiteId"] = suiteId, ["name"] = "ping", ["method"] = "get", ["url"] = "/ping" });
            var runId = (await Ok("run_test_suite", new() { ["testSuiteId"] = suiteId, ["environmentId"] = environmentId })).GetProperty("testRunId").GetString()!;
            var text = await Prompt("analyze_test_failures", new() { ["testRunId"] = runId });
            Assert.Contains("Analyze the failures in this test run", text);
            Assert.Contains(runId, text, StringComparison.OrdinalIgnoreCase);
            await Refused("analyze_test_failures", new() { ["testRunId"] = Guid.NewGuid().ToString() });
        }
        finally
        {
            await server.Call("delete_test_suite", new() { ["testSuiteId"] = suiteId });
            await server.Call("delete_environment", new() { ["environmentId"] = environmentId });
        }
    }

    [Fact]
    public async Task Migrate_version_lists_the_existing_versions() => await WithSpec(async (_, specId, versionId) =>
    {
        var text = await Prompt("migrate_version", new() { ["specId"] = specId, ["targetVersion"] = "2.0.0" });
        Assert.Contains("creating version 2.0.0", text);
        Assert.Contains(versionId, text, StringComparison.OrdinalIgnoreCase);
    });

    [Fact]
    public async Task Run_deprecation_loads_the_deprecation_tracker() =>
        Assert.Contains("are currently", await Prompt("run_deprecation"));

    // ── Resources ────────────────────────────────────────────────────────────────

    [Fact]
    public async Task Doc_pages_reads_the_published_version_pages() => await WithProject(async _ =>
    {
        var doc = await Ok("create_documentation");
        var docId = doc.GetProperty("id").GetString()!;
        var versionId = doc.GetProperty("versionId").GetString()!;
        Assert.Equal("No published version found.", (await ReadJson($"qualetro://docs/{docId}/pages")).GetProperty("error").GetString());
        await Ok("create_doc_page", new() { ["documentationId"] = docId, ["versionId"] = versionId, ["title"] = "Welcome", ["content"] = "# Hello" });
        await Ok("manage_doc_version", new() { ["documentationId"] = docId, ["action"] = "set_status", ["versionId"] = versionId, ["status"] = "review" });
        await Ok("publish_doc_version", new() { ["documentationId"] = docId, ["versionId"] = versionId });
        var read = await ReadJson($"qualetro://docs/{docId}/pages");
        var page = Assert.Single(read.GetProperty("pages").EnumerateArray());
        Assert.Equal(("Welcome", "# Hello"), (page.GetProperty("title").GetString(), page.GetProperty("content").GetString()));
    });

    [Fact]
    public async Task Style_guide_reads_the_organization_rules()
    {
        var read = await ReadJson($"qualetro://orgs/{server.OrganizationId}/style-guide");
        Assert.Equal(read.GetProperty("rules").GetArrayLength(), read.GetProperty("totalRules").GetInt32());
    }

    [Fact]
    public async Task Project_environments_reads_them_with_secrets_masked()
    {
        var environmentId = (await Ok("create_environment", new() { ["name"] = "PR " + Guid.NewGuid().ToString("N")[..8], ["type"] = "custom", ["baseUrl"] = "https://api.example" }))
            .GetProperty("id").GetString()!;
        try
        {
            await Ok("set_environment_variables", new() { ["environmentId"] = environmentId, ["variablesJson"] = """[{"key":"token","value":"s3cret","isSecret":true}]""" });
            var environments = (await ReadJson($"qualetro://projects/{server.ProjectId}/environments")).GetProperty("environments");
            var env = environments.EnumerateArray().Single(e => e.GetProperty("id").GetString() == environmentId);
            Assert.Equal("https://api.example", env.GetProperty("baseUrl").GetString());
            Assert.Equal("***", Assert.Single(env.GetProperty("variables").EnumerateArray()).GetProperty("value").GetString());
        }
        finally { await server.Call("delete_environment", new() { ["environmentId"] = environmentId }); }
    }

    [Fact]
    public async Task Project_test_summary_counts_suites_and_cases()
    {
        var suiteId = (await Ok("create_test_suite", new() { ["name"] = "PR " + Guid.NewGuid().ToString("N")[..8] })).GetProperty("id").GetString()!;
        try
        {
            await Ok("create_test_case", new() { ["testSuiteId"] = suiteId, ["name"] = "one" });
            var read = await ReadJson($"qualetro://projects/{server.ProjectId}/test-summary");
            var suite = read.GetProperty("suites").EnumerateArray().Single(s => s.GetProperty("id").GetString() == suiteId);
            Assert.Equal(1, suite.GetProperty("testCaseCount").GetInt32());
            Assert.Equal(read.GetProperty("suites").GetArrayLength(), read.GetProperty("summary").GetProperty("totalSuites").GetInt32());
        }
        finally { await server.Call("delete_test_suite", new() { ["testSuiteId"] = suiteId }); }
    }

    [Fact]
    public async Task Project_test_summary_and_onboarding_count_the_suites_and_cases_behind_the_first_hundred() => await WithProject(async projectId =>
    {
        var suiteIds = new List<string>();
        for (var i = 0; i <= 100; i++)
            suiteIds.Add((await Ok("create_test_suite", new() { ["name"] = $"PR {i:D3}" })).GetProperty("id").GetString()!);
        await Ok("create_test_case", new() { ["testSuiteId"] = suiteIds[100], ["name"] = "one" });
        var summary = (await ReadJson($"qualetro://projects/{projectId}/test-summary")).GetProperty("summary");
        Assert.Equal(101, summary.GetProperty("totalSuites").GetInt32());
        Assert.Equal(1, summary.GetProperty("totalTestCases").GetInt32());
        Assert.Contains("Total Test Suites: 101\n- Total Test Cases: 1\n", await Prompt("onboard_project", new() { ["projectId"] = projectId }));
    });

    [Fact]
    public async Task Project_mock_server_reads_it_or_says_none() => await WithProject(async projectId =>
    {
        Assert.True((await ReadJson($"qualetro://projects/{projectId}/mock-server")).TryGetProperty("error", out _));
        var mockId = (await Ok("create_mock_server", new() { ["name"] = "PR Mock" })).GetProperty("id").GetString();
        Assert.Equal(mockId, (await ReadJson($"qualetro://projects/{projectId}/mock-server")).GetProperty("id").GetString());
    });

    [Fact]
    public async Task Project_monitoring_reads_the_project_health() => await WithProject(async projectId =>
    {
        var read = await ReadJson($"qualetro://projects/{projectId}/monitoring");
        Assert.Equal(0, read.GetProperty("summary").GetProperty("totalMonitors").GetInt32());
        Assert.Equal(0, read.GetProperty("monitors").GetArrayLength());
    });

    [Fact]
    public async Task Spec_reads_the_spec_as_yaml() => await WithSpec(async (name, specId, _) =>
    {
        var yaml = await Read($"qualetro://specs/{specId}");
        Assert.Contains(name, yaml);
        Assert.Contains("/users/{id}", yaml);
    });

    [Fact]
    public async Task Spec_endpoints_lists_them() => await WithSpec(async (_, specId, _) =>
    {
        var read = await ReadJson($"qualetro://specs/{specId}/endpoints");
        Assert.Equal(["/orders", "/users/{id}"], read.GetProperty("items").EnumerateArray().Select(e => e.GetProperty("path").GetString()).Order());
    });

    [Fact]
    public async Task Spec_schemas_lists_them() => await WithSpec(async (_, specId, _) =>
    {
        var read = await ReadJson($"qualetro://specs/{specId}/schemas");
        Assert.Contains("User", read.ToString());
    });

    [Fact]
    public async Task Spec_changelog_reads_the_latest_version_changelog() => await WithSpec(async (_, specId, _) =>
    {
        var read = await ReadJson($"qualetro://specs/{specId}/changelog");
        Assert.True(read.GetProperty("isInitialVersion").GetBoolean(), read.ToString());
        Assert.Equal(["endpoint-added", "endpoint-added", "schema-added"], read.GetProperty("entries").EnumerateArray().Select(e => e.GetProperty("ruleId").GetString()));
        Assert.Contains("/users/{id}", read.GetProperty("entries")[1].GetProperty("affectedEntity").GetString());
    });

    [Fact]
    public async Task Spec_validation_report_reads_the_style_guide_report() => await WithSpec(async (_, specId, _) =>
    {
        var report = await ReadJson($"qualetro://specs/{specId}/validation-report");
        Assert.Equal(report.GetProperty("errorCount").GetInt32() > 0, report.GetProperty("hasErrors").GetBoolean());
        Assert.Equal(JsonValueKind.Array, report.GetProperty("violations").ValueKind);
    });

    [Fact]
    public async Task Spec_version_refuses_a_draft_version() => await WithSpec(async (_, specId, versionId) =>
    {
        var refused = await Assert.ThrowsAnyAsync<McpException>(() => server.Client.ReadResourceAsync($"qualetro://specs/{specId}/versions/{versionId}").AsTask());
        Assert.Contains("Only published or deprecated versions", refused.Message);
    });
}
