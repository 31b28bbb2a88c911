using System.Text.Json;
using Xunit;

namespace Qualetro.Tests;

/// <summary>
/// The tools of ComponentTools, RequestBodyComponentTools, HeaderComponentTools and SchemaTools, through the one
/// shared server. Every test makes its own spec (the Free plan allows three) and deletes it.
/// </summary>
[Collection(McpServerFixture.Collection)]
public class ComponentToolsTests(McpServerFixture server)
{
    private async Task<JsonElement> Ok(string tool, Dictionary<string, object?>? args = null)
    {
        var (json, isError) = await server.Call(tool, args);
        Assert.False(isError, $"{tool}: {json}");
        return json;
    }

    /// <summary>A call the server refuses, whatever its text (an unmapped exception has no JSON).</summary>
    private async Task Refused(string tool, Dictionary<string, object?> args) =>
        Assert.True((await server.Client.CallToolAsync(tool, args)).IsError, tool);

    /// <summary>Runs <paramref name="body"/> on a new spec and its first version, then deletes the spec.</summary>
    private async Task WithSpec(Func<string, string, Task> body)
    {
        var specId = (await Ok("create_spec", new() { ["name"] = "Components " + Guid.NewGuid().ToString("N"), ["version"] = "1.0.0" }))
            .GetProperty("specId").GetString()!;
        try
        {
            var versionId = (await Ok("get_spec", new() { ["specId"] = specId })).GetProperty("versions")[0].GetProperty("id").GetString()!;
            await body(specId, versionId);
        }
        finally
        {
            await server.Call("delete_spec", new() { ["specId"] = specId });
        }
    }

    private static Dictionary<string, object?> Args(string specId, string? versionId, params (string Key, object? Value)[] more)
    {
        var args = new Dictionary<string, object?> { ["specId"] = specId };
        if (versionId is not null) args["versionId"] = versionId;
        foreach (var (k, v) in more) args[k] = v;
        return args;
    }

    private static string Id(JsonElement json, string name = "id") => json.GetProperty(name).GetString()!;

    private static string[] Names(JsonElement items) =>
        items.EnumerateArray().Select(i => i.GetProperty("name").GetString()!).Order().ToArray();

    // ── Parameter components ─────────────────────────────────────────────────────

    private Task<JsonElement> NewParameter(string specId, string versionId, string name) =>
        Ok("manage_parameter_component", Args(specId, versionId, ("action", "create"), ("name", name), ("location", "query"), ("schemaType", "integer")));

    [Fact]
    public async Task List_parameter_components_lists_a_version_components() => await WithSpec(async (specId, versionId) =>
    {
        await NewParameter(specId, versionId, "page");
        await NewParameter(specId, versionId, "pageSize");
        var list = await Ok("list_parameter_components", Args(specId, versionId, ("includeUsageCounts", true)));
        Assert.Equal(["page", "pageSize"], Names(list.GetProperty("items")));
        Assert.Equal(2, list.GetProperty("totalCount").GetInt32());
    });

    [Fact]
    public async Task Get_parameter_component_reads_one_component() => await WithSpec(async (specId, versionId) =>
    {
        var id = Id(await NewParameter(specId, versionId, "page"));
        var got = await Ok("get_parameter_component", Args(specId, null, ("componentId", id), ("includeUsage", true)));
        var component = got.GetProperty("component");
        Assert.Equal(("page", "query", "integer"), (component.GetProperty("name").GetString(), component.GetProperty("location").GetString(), component.GetProperty("schemaType").GetString()));
        await Refused("get_parameter_component", Args(specId, null, ("componentId", Guid.NewGuid().ToString())));
    });

    [Fact]
    public async Task Manage_parameter_component_creates_updates_keeping_what_is_not_given_and_deletes() => await WithSpec(async (specId, versionId) =>
    {
        var created = await Ok("manage_parameter_component", Args(specId, versionId, ("action", "create"), ("name", "page"), ("location", "query"), ("schemaType", "integer"), ("required", true), ("isDeprecated", true)));
        var id = Id(created);
        await Ok("manage_parameter_component", Args(specId, versionId, ("action", "update"), ("componentId", id), ("rowVersion", Id(created, "rowVersion")), ("description", "Page number")));
        var component = (await Ok("get_parameter_component", Args(specId, null, ("componentId", id)))).GetProperty("component");
        Assert.Equal(("page", "Page number"), (component.GetProperty("name").GetString(), component.GetProperty("description").GetString()));
        Assert.True(component.GetProperty("required").GetBoolean() && component.GetProperty("isDeprecated").GetBoolean());
        await Refused("manage_parameter_component", Args(specId, versionId, ("action", "update"), ("componentId", id), ("rowVersion", Id(created, "rowVersion")), ("description", "Stale")));
        await Refused("manage_parameter_component", Args(specId, versionId, ("action", "create"), ("name", "x")));
        await Ok("manage_parameter_component", Args(specId, versionId, ("action", "delete"), ("componentId", id)));
        Assert.Equal(0, (await Ok("list_parameter_components", Args(specId, versionId))).GetProperty("totalCount").GetInt32());
    });

    // ── Response components ──────────────────────────────────────────────────────

    private Task<JsonElement> NewResponse(string specId, string versionId, string name) =>
        Ok("manage_response_component", Args(specId, versionId, ("action", "create"), ("name", name), ("contentType", "application/json"), ("schemaJson", """{"type":"object"}""")));

    [Fact]
    public async Task List_response_components_lists_a_version_components() => await WithSpec(async (specId, versionId) =>
    {
        await NewResponse(specId, versionId, "NotFound");
        await NewResponse(specId, versionId, "Conflict");
        var list = await Ok("list_response_components", Args(specId, versionId, ("includeUsageCounts", true)));
        Assert.Equal(["Conflict", "NotFound"], Names(list.GetProperty("items")));
    });

    [Fact]
    public async Task Get_response_component_reads_one_component() => await WithSpec(async (specId, versionId) =>
    {
        var id = Id(await NewResponse(specId, versionId, "NotFound"));
        var component = (await Ok("get_response_component", Args(specId, null, ("componentId", id), ("includeUsage", true)))).GetProperty("component");
        Assert.Equal("NotFound", component.GetProperty("name").GetString());
        await Refused("get_response_component", Args(specId, null, ("componentId", Guid.NewGuid().ToString())));
    });

    [Fact]
    public async Task Manage_response_component_creates_updates_and_deletes() => await WithSpec(async (specId, versionId) =>
    {
        var created = await Ok("manage_response_component", Args(specId, versionId, ("action", "create"), ("name", "NotFound"), ("contentType", "application/json"), ("isDeprecated", true)));
        var id = Id(created);
        await Ok("manage_response_component", Args(specId, versionId, ("action", "update"), ("componentId", id), ("rowVersion", Id(created, "rowVersion")), ("description", "Missing")));
        var component = (await Ok("get_response_component", Args(specId, null, ("componentId", id)))).GetProperty("component");
        Assert.Equal(("NotFound", "Missing", true), (component.GetProperty("name").GetString(), component.GetProperty("description").GetString(), component.GetProperty("isDeprecated").GetBoolean()));
        await Refused("manage_response_component", Args(specId, versionId, ("action", "update"), ("componentId", id), ("rowVersion", Id(created, "rowVersion")), ("description", "Stale")));
        await Ok("manage_response_component", Args(specId, versionId, ("action", "delete"), ("componentId", id)));
        Assert.Equal(0, (await Ok("list_response_components", Args(specId, versionId))).GetProperty("totalCount").GetInt32());
    });

    [Fact]
    public async Task Manage_response_component_header_adds_updates_and_deletes_a_header() => await WithSpec(async (specId, versionId) =>
    {
        var componentId = Id(await NewResponse(specId, versionId, "Limited"));
        Dictionary<string, object?> Header(string action, params (string, object?)[] more) =>
            Args(specId, null, [("componentId", componentId), ("action", action), .. more]);
        var headerId = Id(await Ok("manage_response_component_header", Header("add", ("name", "X-Rate-Limit"), ("schemaType", "integer"))));
        await Ok("manage_response_component_header", Header("update", ("responseHeaderId", headerId), ("name", "X-Rate-Remaining"), ("schemaType", "integer")));
        var headers = (await Ok("get_response_component", Args(specId, null, ("componentId", componentId)))).GetProperty("component").GetProperty("responseHeaders");
        Assert.Equal(["X-Rate-Remaining"], Names(headers));
        await Ok("manage_response_component_header", Header("delete", ("responseHeaderId", headerId)));
        Assert.Equal(0, (await Ok("get_response_component", Args(specId, null, ("componentId", componentId)))).GetProperty("component").GetProperty("responseHeaders").GetArrayLength());
        await Refused("manage_response_component_header", Header("move"));
    });

    // ── Security scheme components ───────────────────────────────────────────────

    private Task<JsonElement> NewScheme(string specId, string versionId, string name) =>
        Ok("manage_security_scheme_component", Args(specId, versionId, ("action", "create"), ("name", name), ("type", "http"), ("scheme", "bearer"), ("bearerFormat", "JWT")));

    [Fact]
    public async Task List_security_scheme_components_lists_a_version_schemes() => await WithSpec(async (specId, versionId) =>
    {
        await NewScheme(specId, versionId, "bearerAuth");
        await Ok("manage_security_scheme_component", Args(specId, versionId, ("action", "create"), ("name", "apiKeyAuth"), ("type", "apiKey"), ("apiKeyName", "X-Key"), ("apiKeyLocation", "header")));
        var list = await Ok("list_security_scheme_components", Args(specId, versionId, ("includeUsageCounts", true)));
        Assert.Equal(["apiKeyAuth", "bearerAuth"], Names(list.GetProperty("items")));
    });

    [Fact]
    public async Task Get_security_scheme_component_reads_one_scheme() => await WithSpec(async (specId, versionId) =>
    {
        var id = Id(await NewScheme(specId, versionId, "bearerAuth"));
        var component = (await Ok("get_security_scheme_component", Args(specId, null, ("componentId", id), ("includeUsage", true)))).GetProperty("component");
        Assert.Equal(("http", "bearer", "JWT"), (component.GetProperty("type").GetString(), component.GetProperty("scheme").GetString(), component.GetProperty("bearerFormat").GetString()));
        await Refused("get_security_scheme_component", Args(specId, null, ("componentId", Guid.NewGuid().ToString())));
    });

    [Fact]
    public async Task Manage_security_scheme_component_creates_updates_and_deletes() => await WithSpec(async (specId, versionId) =>
    {
        var created = await NewScheme(specId, versionId, "bearerAuth");
        var id = Id(created);
        await Ok("manage_security_scheme_component", Args(specId, versionId, ("action", "update"), ("componentId", id), ("rowVersion", Id(created, "rowVersion")), ("description", "Tokens")));
        var component = (await Ok("get_security_scheme_component", Args(specId, null, ("componentId", id)))).GetProperty("component");
        Assert.Equal(("bearerAuth", "Tokens"), (component.GetProperty("name").GetString(), component.GetProperty("description").GetString()));
        await Refused("manage_security_scheme_component", Args(specId, versionId, ("action", "update"), ("componentId", id), ("rowVersion", Id(created, "rowVersion")), ("description", "Stale")));
        await Ok("manage_security_scheme_component", Args(specId, versionId, ("action", "delete"), ("componentId", id)));
        Assert.Equal(0, (await Ok("list_security_scheme_components", Args(specId, versionId))).GetProperty("totalCount").GetInt32());
    });

    // ── Request body components ──────────────────────────────────────────────────

    private async Task<string> NewRequestBody(string specId, string versionId, string name) =>
        Id((await Ok("create_request_body_component", Args(specId, versionId, ("name", name), ("schemaJson", """{"type":"object"}""")))).GetProperty("component"));

    [Fact]
    public async Task List_request_body_components_lists_a_version_components() => await WithSpec(async (specId, versionId) =>
    {
        await NewRequestBody(specId, versionId, "NewOrder");
        await NewRequestBody(specId, versionId, "ChangeOrder");
        var list = await Ok("list_request_body_components", Args(specId, versionId, ("includeUsageCounts", true)));
        Assert.Equal(["ChangeOrder", "NewOrder"], Names(list.GetProperty("items")));
        Assert.All(list.GetProperty("items").EnumerateArray(), i => Assert.Equal(0, i.GetProperty("usageCount").GetInt32()));
    });

    [Fact]
    public async Task Get_request_body_component_reads_one_component() => await WithSpec(async (specId, versionId) =>
    {
        var id = await NewRequestBody(specId, versionId, "NewOrder");
        var component = await Ok("get_request_body_component", Args(specId, null, ("requestBodyComponentId", id)));
        Assert.Equal(("NewOrder", "application/json"), (component.GetProperty("name").GetString(), component.GetProperty("contentType").GetString()));
        Assert.False(string.IsNullOrEmpty(component.GetProperty("rowVersion").GetString()), component.ToString());
        await Refused("get_request_body_component", Args(specId, null, ("requestBodyComponentId", Guid.NewGuid().ToString())));
    });

    [Fact]
    public async Task Create_request_body_component_refuses_a_taken_name() => await WithSpec(async (specId, versionId) =>
    {
        await NewRequestBody(specId, versionId, "NewOrder");
        await Refused("create_request_body_component", Args(specId, versionId, ("name", "NewOrder"), ("schemaJson", """{"type":"object"}""")));
    });

    [Fact]
    public async Task Update_request_body_component_replaces_it_and_refuses_a_stale_row_version() => await WithSpec(async (specId, versionId) =>
    {
        var id = await NewRequestBody(specId, versionId, "NewOrder");
        var rowVersion = (await Ok("get_request_body_component", Args(specId, null, ("requestBodyComponentId", id)))).GetProperty("rowVersion").GetString();
        var updated = await Ok("update_request_body_component", Args(specId, versionId, ("requestBodyComponentId", id), ("rowVersion", rowVersion), ("name", "PlaceOrder"), ("required", false), ("isDeprecated", true)));
        var after = await Ok("get_request_body_component", Args(specId, null, ("requestBodyComponentId", id)));
        Assert.Equal(("PlaceOrder", false, true), (after.GetProperty("name").GetString(), after.GetProperty("required").GetBoolean(), after.GetProperty("isDeprecated").GetBoolean()));
        Assert.Equal(updated.GetProperty("rowVersion").GetString(), after.GetProperty("rowVersion").GetString());
        await Refused("update_request_body_component", Args(specId, versionId, ("requestBodyComponentId", id), ("rowVersion", rowVersion), ("name", "Stale")));
    });

    [Fact]
    public async Task Delete_request_body_component_refuses_while_linked_then_removes_it() => await WithSpec(async (specId, versionId) =>
    {
        var id = await NewRequestBody(specId, versionId, "NewOrder");
        var endpointId = Id(await Ok("create_endpoint", Args(specId, versionId, ("path", "/orders"), ("method", "post"))));
        Dictionary<string, object?> Body(params (string, object?)[] more) =>
            Args(specId, null, [("endpointId", endpointId), ("contentType", "application/json"), .. more]);
        await Ok("set_request_body", Body(("requestBodyComponentId", id)));
        var listed = await Ok("list_request_body_components", Args(specId, versionId, ("includeUsageCounts", true)));
        Assert.Equal(1, listed.GetProperty("items")[0].GetProperty("usageCount").GetInt32());
        await Refused("delete_request_body_component", Args(specId, versionId, ("requestBodyComponentId", id)));
        var rowVersion = (await Ok("get_endpoint", Args(specId, null, ("endpointId", endpointId)))).GetProperty("requestBody").GetProperty("rowVersion").GetString();
        await Ok("set_request_body", Body(("rowVersion", rowVersion), ("detachRequestBodyComponent", true)));
        await Ok("delete_request_body_component", Args(specId, versionId, ("requestBodyComponentId", id)));
        Assert.Equal(0, (await Ok("list_request_body_components", Args(specId, versionId))).GetProperty("totalCount").GetInt32());
        await Refused("get_request_body_component", Args(specId, null, ("requestBodyComponentId", id)));
    });

    // ── Schemas ──────────────────────────────────────────────────────────────────

    [Fact]
    public async Task Schemas_are_created_read_listed_and_updated_keeping_what_is_not_given() => await WithSpec(async (specId, versionId) =>
    {
        var id = Id(await Ok("create_schema", Args(specId, versionId, ("name", "Order"), ("jsonSchema", """{"type":"object","properties":{"id":{"type":"string"}}}"""), ("description", "An order"))));
        var rowVersion = (await Ok("get_schema", Args(specId, null, ("schemaId", id)))).GetProperty("rowVersion").GetString();
        var listed = Assert.Single((await Ok("list_schemas", Args(specId, versionId))).GetProperty("items").EnumerateArray());
        Assert.Equal((id, "Order", 1), (Id(listed), listed.GetProperty("name").GetString(), listed.GetProperty("propertyCount").GetInt32()));
        await Ok("update_schema", Args(specId, versionId, ("schemaId", id), ("rowVersion", rowVersion), ("name", "PurchaseOrder")));
        var after = await Ok("get_schema", Args(specId, null, ("schemaId", id)));
        Assert.Equal(("PurchaseOrder", "An order"), (after.GetProperty("name").GetString(), after.GetProperty("description").GetString()));
        Assert.Contains("\"id\"", after.GetProperty("jsonSchema").GetString());
        await Refused("update_schema", Args(specId, versionId, ("schemaId", id), ("rowVersion", rowVersion), ("description", "Stale")));
    });

    // ── Header components ────────────────────────────────────────────────────────

    private Task<JsonElement> NewHeader(string specId, string versionId, string name) =>
        Ok("manage_header_component", Args(specId, versionId, ("level", "spec"), ("action", "create"), ("name", name), ("schemaType", "string"), ("schemaFormat", "uuid")));

    [Fact]
    public async Task List_header_components_lists_a_spec_or_the_project_level() => await WithSpec(async (specId, versionId) =>
    {
        await NewHeader(specId, versionId, "X-Request-Id");
        var spec = await Ok("list_header_components", Args(specId, versionId, ("level", "spec"), ("includeUsageCounts", true)));
        Assert.Equal(["X-Request-Id"], Names(spec.GetProperty("items")));
        var project = await Ok("list_header_components", new() { ["level"] = "project" });
        Assert.DoesNotContain("X-Request-Id", Names(project.GetProperty("items")));
        await Refused("list_header_components", new() { ["level"] = "project", ["includeUsageCounts"] = true });
    });

    [Fact]
    public async Task Get_header_component_reads_one_component() => await WithSpec(async (specId, versionId) =>
    {
        var id = Id(await NewHeader(specId, versionId, "X-Request-Id"), "componentId");
        var component = (await Ok("get_header_component", Args(specId, versionId, ("componentId", id), ("level", "spec"), ("includeUsage", true)))).GetProperty("component");
        Assert.Equal(("X-Request-Id", "uuid"), (component.GetProperty("name").GetString(), component.GetProperty("schemaFormat").GetString()));
        await Refused("get_header_component", new() { ["componentId"] = id, ["level"] = "project", ["includeUsage"] = true });
    });

    [Fact]
    public async Task Manage_header_component_updates_carrying_over_what_is_not_given_at_both_levels() => await WithSpec(async (specId, versionId) =>
    {
        var created = await Ok("manage_header_component", Args(specId, versionId, ("level", "spec"), ("action", "create"), ("name", "X-Request-Id"), ("schemaType", "string"), ("schemaFormat", "uuid"), ("required", true), ("isDeprecated", true)));
        var id = Id(created, "componentId");
        await Ok("manage_header_component", Args(specId, versionId, ("level", "spec"), ("action", "update"), ("componentId", id), ("rowVersion", Id(created, "rowVersion")), ("description", "Trace")));
        var component = (await Ok("get_header_component", Args(specId, null, ("componentId", id), ("level", "spec")))).GetProperty("component");
        Assert.Equal(("X-Request-Id", "uuid", "Trace"), (component.GetProperty("name").GetString(), component.GetProperty("schemaFormat").GetString(), component.GetProperty("description").GetString()));
        Assert.True(component.GetProperty("required").GetBoolean() && component.GetProperty("isDeprecated").GetBoolean());
        await Refused("manage_header_component", Args(specId, versionId, ("level", "spec"), ("action", "update"), ("componentId", id), ("rowVersion", Id(created, "rowVersion")), ("description", "Stale")));

        var project = await Ok("manage_header_component", new() { ["level"] = "project", ["action"] = "create", ["name"] = "X-Tenant", ["schemaType"] = "string", ["required"] = true, ["isDeprecated"] = true });
        var projectId = Id(project, "componentId");
        try
        {
            await Ok("manage_header_component", new() { ["level"] = "project", ["action"] = "update", ["componentId"] = projectId, ["rowVersion"] = Id(project, "rowVersion"), ["description"] = "Tenant" });
            var got = (await Ok("get_header_component", new() { ["componentId"] = projectId, ["level"] = "project" })).GetProperty("component");
            Assert.Equal(("X-Tenant", "Tenant"), (got.GetProperty("name").GetString(), got.GetProperty("description").GetString()));
            Assert.True(got.GetProperty("required").GetBoolean() && got.GetProperty("isDeprecated").GetBoolean());
        }
        finally { await server.Call("delete_header_component", new() { ["componentId"] = projectId, ["level"] = "project" }); }
    });

    [Fact]
    public async Task Delete_header_component_removes_it_at_both_levels() => await WithSpec(async (specId, versionId) =>
    {
        var id = Id(await NewHeader(specId, versionId, "X-Request-Id"), "componentId");
        await Refused("delete_header_component", Args(specId, null, ("componentId", id), ("level", "spec")));
        await Ok("delete_header_component", Args(specId, versionId, ("componentId", id), ("level", "spec")));
        Assert.Equal(0, (await Ok("list_header_components", Args(specId, versionId, ("level", "spec")))).GetProperty("totalCount").GetInt32());

        var projectId = Id(await Ok("manage_header_component", new() { ["level"] = "project", ["action"] = "create", ["name"] = "X-Doomed", ["schemaType"] = "string" }), "componentId");
        await Ok("delete_header_component", new() { ["componentId"] = projectId, ["level"] = "project" });
        Assert.DoesNotContain("X-Doomed", Names((await Ok("list_header_components", new() { ["level"] = "project" })).GetProperty("items")));
    });

    private async Task<string> NewOrgHeader(string name) =>
        Id(await Ok("manage_org_header_component", new() { ["action"] = "create", ["name"] = name, ["schemaType"] = "string" }), "componentId");

    [Fact]
    public async Task List_org_header_components_lists_the_organization_components()
    {
        var id = await NewOrgHeader("X-Org-List");
        try { Assert.Contains("X-Org-List", Names((await Ok("list_org_header_components")).GetProperty("items"))); }
        finally { await server.Call("manage_org_header_component", new() { ["action"] = "delete", ["componentId"] = id }); }
    }

    [Fact]
    public async Task Get_org_header_component_reads_one_component()
    {
        var id = await NewOrgHeader("X-Org-Get");
        try
        {
            var component = (await Ok("get_org_header_component", new() { ["componentId"] = id })).GetProperty("component");
            Assert.Equal(("X-Org-Get", "string"), (component.GetProperty("name").GetString(), component.GetProperty("schemaType").GetString()));
            await Refused("get_org_header_component", new() { ["componentId"] = Guid.NewGuid().ToString() });
        }
        finally { await server.Call("manage_org_header_component", new() { ["action"] = "delete", ["componentId"] = id }); }
    }

    [Fact]
    public async Task Manage_org_header_component_updates_carrying_over_what_is_not_given_and_deletes()
    {
        var id = Id(await Ok("manage_org_header_component", new() { ["action"] = "create", ["name"] = "X-Org-Manage", ["schemaType"] = "string", ["required"] = true, ["isDeprecated"] = true }), "componentId");
        var rowVersion = (await Ok("get_org_header_component", new() { ["componentId"] = id })).GetProperty("component").GetProperty("rowVersion").GetString();
        await Ok("manage_org_header_component", new() { ["action"] = "update", ["componentId"] = id, ["rowVersion"] = rowVersion, ["description"] = "Org wide" });
        var component = (await Ok("get_org_header_component", new() { ["componentId"] = id })).GetProperty("component");
        Assert.Equal(("X-Org-Manage", "Org wide"), (component.GetProperty("name").GetString(), component.GetProperty("description").GetString()));
        Assert.True(component.GetProperty("required").GetBoolean() && component.GetProperty("isDeprecated").GetBoolean());
        await Refused("manage_org_header_component", new() { ["action"] = "update", ["componentId"] = id, ["rowVersion"] = rowVersion, ["description"] = "Stale" });
        await Ok("manage_org_header_component", new() { ["action"] = "delete", ["componentId"] = id });
        Assert.DoesNotContain("X-Org-Manage", Names((await Ok("list_org_header_components")).GetProperty("items")));
    }
}
