using System.Text.Json;
using Xunit;

namespace Qualetro.Tests;

/// <summary>
/// The tools of ContextTools and ProjectTools, through the one shared server. The Free plan allows
/// two projects: the fixture's, and one that a test makes and deletes again.
/// </summary>
[Collection(McpServerFixture.Collection)]
public class ProjectToolsTests(McpServerFixture server)
{
    /// <summary>
    /// A fresh GUID that no organization, project or environment of the fixture has.
    /// </summary>
    private static readonly string Unknown = Guid.NewGuid().ToString();

    private async Task<JsonElement> Ok(string tool, Dictionary<string, object?>? args = null)
    {
        var (json, isError) = await server.Call(tool, args);
        Assert.False(isError, $"{tool}: {json}");
        return json;
    }

    private async Task<JsonElement> Error(string tool, Dictionary<string, object?>? args = null)
    {
        var (json, isError) = await server.Call(tool, args);
        Assert.True(isError, $"{tool} should fail: {json}");
        return json;
    }

    private async Task<string> NewEnvironment(string name) =>
        (await Ok("create_environment", new() { ["name"] = name, ["type"] = "custom" })).GetProperty("id").GetString()!;

    private async Task<JsonElement> EnvironmentById(string id) =>
        (await Ok("list_environments")).GetProperty("environments").EnumerateArray()
            .Single(e => e.GetProperty("id").GetString() == id);

    // ── ContextTools ──

    [Fact]
    public async Task Set_context_selects_a_project_and_refuses_an_organization_of_no_membership()
    {
        // Sets the context explicitly, since other tests share the session.
        var json = await Ok("set_context", new() { ["organizationId"] = server.OrganizationId, ["projectId"] = server.ProjectId });
        Assert.Equal(server.ProjectId, json.GetProperty("project").GetProperty("id").GetString());

        var refused = await Error("set_context", new() { ["organizationId"] = Unknown });
        Assert.Equal("ORGANIZATION_NOT_FOUND", refused.GetProperty("code").GetString());
        // The refused call left the context as it was.
        Assert.Equal(server.ProjectId, (await Ok("get_project")).GetProperty("id").GetString());
    }

    [Fact]
    public async Task List_organizations_lists_the_seeded_organization()
    {
        var org = Assert.Single((await Ok("list_organizations")).GetProperty("organizations").EnumerateArray());
        Assert.Equal(server.OrganizationId, org.GetProperty("id").GetString());
        Assert.Equal("owner", org.GetProperty("role").GetString());
    }

    [Fact]
    public async Task List_projects_lists_the_project_and_bounds_take()
    {
        // The take of 500 is capped, and the answer echoes the cap of 100.
        var json = await Ok("list_projects", new() { ["take"] = 500 });
        Assert.Equal(100, json.GetProperty("take").GetInt32());
        var project = json.GetProperty("projects").EnumerateArray().Single(p => p.GetProperty("id").GetString() == server.ProjectId);
        Assert.True(project.GetProperty("environmentCount").GetInt32() > 0, project.ToString());
    }

    [Fact]
    public async Task List_toolsets_shows_core_toolsets_enabled()
    {
        var toolsets = (await Ok("list_toolsets")).GetProperty("toolsets").EnumerateArray().ToList();
        var projects = toolsets.Single(t => t.GetProperty("slug").GetString() == "projects");
        Assert.True(projects.GetProperty("enabled").GetBoolean());
        // The count is pinned: adding or removing a projects tool changes it.
        Assert.Equal(13, projects.GetProperty("toolCount").GetInt32());
    }

    [Fact]
    public async Task Enable_toolset_makes_its_tools_listed_and_refuses_an_unknown_slug()
    {
        // The names are trimmed, matched ignoring case and de-duplicated, so " Tags ,tags" enables
        // tags once. The 9 newly visible tools hold only while no earlier call in the shared
        // session has enabled tags.
        var json = await Ok("enable_toolset", new() { ["names"] = " Tags ,tags" });
        Assert.Contains("tags", json.GetProperty("enabledToolsets").EnumerateArray().Select(s => s.GetString()));
        Assert.Equal(9, json.GetProperty("newlyVisibleToolCount").GetInt32());
        Assert.Contains(await server.Client.ListToolsAsync(), t => t.Name == "create_tag");

        var refused = await Error("enable_toolset", new() { ["names"] = "tags,no-such-set" });
        Assert.Contains("no-such-set", refused.GetProperty("error").GetString());
    }

    [Fact]
    public async Task Get_session_usage_counts_the_calls_of_the_session()
    {
        // Collection tests run one at a time. After this read, the failing get_project and the
        // second get_session_usage are both counted, giving before + 2, so the count includes the
        // call being answered.
        var before = (await Ok("get_session_usage")).GetProperty("usage").GetProperty("toolCalls").GetInt64();
        await Error("get_project", new() { ["projectId"] = "not-a-guid" });
        var json = await Ok("get_session_usage");
        Assert.Equal(server.ProjectId, json.GetProperty("session").GetProperty("project").GetProperty("id").GetString());
        var usage = json.GetProperty("usage");
        Assert.Equal(before + 2, usage.GetProperty("toolCalls").GetInt64());
        // At least 1, because errors from earlier tests in the session are counted too.
        Assert.True(usage.GetProperty("toolErrors").GetInt64() >= 1, usage.ToString());
    }

    // ── ProjectTools ──

    [Fact]
    public async Task Create_project_makes_the_given_environments_within_the_plan_limit()
    {
        // The invalid type is refused before any project is made; a project made here would use up
        // the Free plan's second slot.
        await Error("create_project", new() { ["name"] = "Bad", ["environmentsJson"] = "[{\"type\":\"moon\"}]" });
        var json = await Ok("create_project", new()
        {
            ["name"] = "Second", ["environmentsJson"] = "[{\"type\":\"staging\",\"baseUrl\":\"https://staging.example\"}]",
        });
        var id = json.GetProperty("id").GetString();
        try
        {
            var env = Assert.Single(json.GetProperty("environments").EnumerateArray());
            Assert.Equal("Staging", env.GetProperty("name").GetString());
            // The Free plan's two projects are used up.
            var refused = await Error("create_project", new() { ["name"] = "Third" });
            Assert.Equal("LIMIT_EXCEEDED", refused.GetProperty("code").GetString());
        }
        finally
        {
            // Deleting in finally frees the second slot that
            // Delete_project_removes_it_from_the_organization needs.
            await Ok("delete_project", new() { ["projectId"] = id });
        }
    }

    [Fact]
    public async Task Update_project_keeps_what_is_omitted_and_clears_an_empty_description()
    {
        await Ok("update_project", new() { ["description"] = "First description" });
        var project = await Ok("get_project");
        // Only the description was sent; the fixture's name is kept.
        Assert.Equal("Fixture Project", project.GetProperty("name").GetString());
        Assert.Equal("First description", project.GetProperty("description").GetString());

        await Ok("update_project", new() { ["description"] = "" });
        var cleared = (await Ok("get_project")).GetProperty("description");
        // A cleared description may come back as null or as "".
        Assert.True(cleared.ValueKind == JsonValueKind.Null || cleared.GetString() == "", cleared.ToString());
    }

    [Fact]
    public async Task Delete_project_removes_it_from_the_organization()
    {
        // Uses the Free plan's second project slot and frees it again.
        var id = (await Ok("create_project", new() { ["name"] = "Doomed" })).GetProperty("id").GetString();
        await Ok("delete_project", new() { ["projectId"] = id });

        Assert.DoesNotContain((await Ok("list_projects")).GetProperty("projects").EnumerateArray(), p => p.GetProperty("id").GetString() == id);
        // A deleted project answers as an unknown one does: access denied, its existence not told.
        Assert.Equal("PROJECT_ACCESS_DENIED", (await Error("get_project", new() { ["projectId"] = id })).GetProperty("code").GetString());
    }

    [Fact]
    public async Task Get_project_reads_the_context_project_and_denies_an_unknown_one()
    {
        var project = await Ok("get_project");
        Assert.Equal(server.ProjectId, project.GetProperty("id").GetString());
        Assert.True(project.GetProperty("environmentCount").GetInt32() > 0, project.ToString());

        Assert.Equal("PROJECT_ACCESS_DENIED", (await Error("get_project", new() { ["projectId"] = Unknown })).GetProperty("code").GetString());
    }

    [Fact]
    public async Task List_environments_lists_the_default_environments()
    {
        var json = await Ok("list_environments");
        var names = json.GetProperty("environments").EnumerateArray().Select(e => e.GetProperty("name").GetString()).ToList();
        Assert.Contains("Production", names);
        Assert.Equal(names.Count, json.GetProperty("totalCount").GetInt32());
    }

    [Fact]
    public async Task Create_environment_adds_one_and_refuses_an_unknown_type()
    {
        // The type matches ignoring case and is stored lower-case.
        var json = await Ok("create_environment", new() { ["name"] = "QA", ["type"] = "Staging", ["baseUrl"] = "https://qa.example" });
        var env = await EnvironmentById(json.GetProperty("id").GetString()!);
        Assert.Equal("staging", env.GetProperty("type").GetString());
        Assert.Equal("https://qa.example", env.GetProperty("baseUrl").GetString());

        Assert.Contains("Invalid environment type", (await Error("create_environment", new() { ["name"] = "X", ["type"] = "moon" })).GetProperty("error").GetString());
    }

    [Fact]
    public async Task Update_environment_changes_name_type_and_url()
    {
        var id = await NewEnvironment("Old name");
        await Ok("update_environment", new() { ["environmentId"] = id, ["name"] = "New name", ["type"] = "test", ["baseUrl"] = "https://new.example" });
        var env = await EnvironmentById(id);
        Assert.Equal("New name", env.GetProperty("name").GetString());
        Assert.Equal("test", env.GetProperty("type").GetString());
        Assert.Equal("https://new.example", env.GetProperty("baseUrl").GetString());
    }

    [Fact]
    public async Task Delete_environment_removes_it_once()
    {
        var id = await NewEnvironment("Short-lived");
        await Ok("delete_environment", new() { ["environmentId"] = id });
        Assert.DoesNotContain((await Ok("list_environments")).GetProperty("environments").EnumerateArray(), e => e.GetProperty("id").GetString() == id);
        // A second delete of the same id answers not found.
        Assert.Equal("ENVIRONMENT_NOT_FOUND", (await Error("delete_environment", new() { ["environmentId"] = id })).GetProperty("code").GetString());
    }

    [Fact]
    public async Task Get_environment_variables_masks_secrets()
    {
        var id = await NewEnvironment("Vars read");
        await Ok("set_environment_variables", new() { ["environmentId"] = id, ["variablesJson"] = "[{\"key\":\"token\",\"value\":\"s3cret\",\"isSecret\":true},{\"key\":\"host\",\"value\":\"h\"}]" });
        var vars = (await Ok("get_environment_variables", new() { ["environmentId"] = id })).GetProperty("variables").EnumerateArray()
            .ToDictionary(v => v.GetProperty("key").GetString()!, v => v.GetProperty("value").GetString());
        Assert.Equal("h", vars["host"]);
        // A secret's value is shown as eight asterisks.
        Assert.Equal("********", vars["token"]);
    }

    [Fact]
    public async Task Set_environment_variables_replaces_the_set_and_keeps_a_masked_secret()
    {
        var id = await NewEnvironment("Vars write");
        await Ok("set_environment_variables", new() { ["environmentId"] = id, ["variablesJson"] = "[{\"key\":\"token\",\"value\":\"s3cret\",\"isSecret\":true},{\"key\":\"gone\",\"value\":\"g\"}]" });
        // The mask sent back for the secret keeps it; a secret turned plain shows its value again.
        var json = await Ok("set_environment_variables", new() { ["environmentId"] = id, ["variablesJson"] = "[{\"key\":\"TOKEN\",\"value\":\"********\",\"isSecret\":false}]" });
        var variable = Assert.Single(json.GetProperty("variables").EnumerateArray());
        Assert.Equal("s3cret", variable.GetProperty("value").GetString());

        // A whitespace-only key counts as empty and is refused.
        Assert.Contains("non-empty 'key'", (await Error("set_environment_variables", new() { ["environmentId"] = id, ["variablesJson"] = "[{\"key\":\" \",\"value\":\"x\"}]" })).GetProperty("error").GetString());
    }

    [Fact]
    public async Task Get_project_settings_reads_the_defaults()
    {
        var settings = await Ok("get_project_settings");
        Assert.True(settings.GetProperty("requestTimeoutSeconds").GetInt32() > 0, settings.ToString());
        Assert.False(string.IsNullOrEmpty(settings.GetProperty("defaultResponseFormat").GetString()));
    }

    [Fact]
    public async Task Update_project_settings_keeps_omitted_fields_and_checks_the_default_environment()
    {
        var envId = await NewEnvironment("Default env");
        var before = await Ok("get_project_settings");
        var json = await Ok("update_project_settings", new() { ["defaultEnvironmentId"] = envId, ["requestTimeoutSeconds"] = 45 });
        var settings = json.GetProperty("settings");
        Assert.Equal(envId, settings.GetProperty("defaultEnvironmentId").GetString());
        Assert.Equal(45, settings.GetProperty("requestTimeoutSeconds").GetInt32());
        // The omitted defaultResponseFormat keeps its earlier value.
        Assert.Equal(before.GetProperty("defaultResponseFormat").GetString(), settings.GetProperty("defaultResponseFormat").GetString());

        Assert.Equal("ENVIRONMENT_NOT_FOUND", (await Error("update_project_settings", new() { ["defaultEnvironmentId"] = Unknown })).GetProperty("code").GetString());
        // Clearing takes its own flag; an omitted defaultEnvironmentId keeps the current one.
        var cleared = await Ok("update_project_settings", new() { ["clearDefaultEnvironment"] = true });
        Assert.Equal(JsonValueKind.Null, cleared.GetProperty("settings").GetProperty("defaultEnvironmentId").ValueKind);
    }

    [Fact]
    public async Task Set_environment_readonly_protects_and_releases_an_environment()
    {
        var id = await NewEnvironment("Protected");
        await Ok("set_environment_readonly", new() { ["environmentId"] = id, ["isReadOnly"] = true });
        Assert.True((await EnvironmentById(id)).GetProperty("isReadOnly").GetBoolean());
        await Ok("set_environment_readonly", new() { ["environmentId"] = id, ["isReadOnly"] = false });
        Assert.False((await EnvironmentById(id)).GetProperty("isReadOnly").GetBoolean());
    }
}
