using System.Text.Json;
using Xunit;

namespace Qualetro.Tests;

/// <summary>
/// The tools of EndpointTools, through the one shared server. Each test makes its own spec and
/// deletes it (the Free plan allows three specs a project).
/// </summary>
[Collection(McpServerFixture.Collection)]
public class EndpointToolsTests(McpServerFixture server)
{
    private const string Secured = """
        openapi: 3.0.3
        info: { title: Vault, version: 1.0.0 }
        components:
          securitySchemes:
            bearerAuth: { type: http, scheme: bearer }
        paths:
          /secrets:
            get:
              responses: { '200': { description: ok } }
        """;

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
        return json.ToString();
    }

    private async Task Refused(string tool, Dictionary<string, object?> args) =>
        Assert.True((await server.Client.CallToolAsync(tool, args)).IsError, tool);

    /// <summary>Runs <paramref name="body"/> on a new spec (create_spec, or import_spec of
    /// <paramref name="content"/>) and its first version, then deletes the spec.</summary>
    private async Task WithSpec(Func<string, string, Task> body, string? content = null)
    {
        string specId;
        if (content is null)
            specId = (await Ok("create_spec", new() { ["name"] = "Ep " + Guid.NewGuid().ToString("N"), ["version"] = "1.0.0" }))
                .GetProperty("specId").GetString()!;
        else
            specId = (await Ok("import_spec", new() { ["content"] = content.Replace("Vault", "Vault " + Guid.NewGuid().ToString("N")) }))
                .GetProperty("specificationId").GetString()!;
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

    private static Dictionary<string, object?> Args(string specId, params (string Key, object? Value)[] more)
    {
        var args = new Dictionary<string, object?> { ["specId"] = specId };
        foreach (var (k, v) in more) args[k] = v;
        return args;
    }

    private async Task<string> NewEndpoint(string specId, string versionId, string path, string method = "get") =>
        (await Ok("create_endpoint", Args(specId, ("versionId", versionId), ("path", path), ("method", method)))).GetProperty("id").GetString()!;

    private async Task<JsonElement> Endpoints(string specId, string versionId) =>
        (await Ok("list_endpoints", Args(specId, ("versionId", versionId)))).GetProperty("endpoints");

    private async Task<JsonElement> Endpoint(string specId, string endpointId) =>
        await Ok("get_endpoint", Args(specId, ("endpointId", endpointId)));

    private static JsonElement ById(JsonElement items, string id) =>
        items.EnumerateArray().Single(i => i.GetProperty("id").GetString() == id);

    private static string Id(JsonElement e) => e.GetProperty("id").GetString()!;

    [Fact]
    public async Task Create_endpoint_adds_it_to_the_version_and_refuses_a_bad_method() => await WithSpec(async (specId, versionId) =>
    {
        var created = await Ok("create_endpoint", Args(specId, ("versionId", versionId), ("path", "/users"), ("method", "POST"), ("operationId", "createUser")));
        Assert.Equal("createUser", created.GetProperty("operationId").GetString());
        Assert.Equal("/users", ById(await Endpoints(specId, versionId), Id(created)).GetProperty("path").GetString());
        Assert.Contains("method", await Error("create_endpoint", Args(specId, ("versionId", versionId), ("path", "/x"), ("method", "fetch"))));
    });

    [Fact]
    public async Task List_endpoints_pages_a_version_and_finds_project_duplicates() => await WithSpec(async (specId, versionId) =>
    {
        await NewEndpoint(specId, versionId, "/a");
        await NewEndpoint(specId, versionId, "/b");
        var page = await Ok("list_endpoints", Args(specId, ("versionId", versionId), ("skip", 1), ("take", 1)));
        Assert.Equal((2, 1), (page.GetProperty("totalCount").GetInt32(), page.GetProperty("endpoints").GetArrayLength()));
        var project = await Ok("list_endpoints", Args(specId, ("scope", "project")));
        Assert.True(project.GetProperty("totalCount").GetInt32() >= 2, project.ToString());
        Assert.Contains("scope", await Error("list_endpoints", Args(specId, ("scope", "team"))));
    });

    [Fact]
    public async Task Get_endpoint_reads_one_or_several() => await WithSpec(async (specId, versionId) =>
    {
        var a = await NewEndpoint(specId, versionId, "/a");
        var b = await NewEndpoint(specId, versionId, "/b");
        Assert.Equal("/a", (await Endpoint(specId, a)).GetProperty("path").GetString());
        var both = await Ok("get_endpoint", Args(specId, ("endpointIds", $"{a},{b}")));
        Assert.Equal(2, both.GetProperty("count").GetInt32());
        await Error("get_endpoint", Args(specId));
    });

    [Fact]
    public async Task Update_endpoint_changes_it_and_refuses_a_stale_row_version() => await WithSpec(async (specId, versionId) =>
    {
        var id = await NewEndpoint(specId, versionId, "/a");
        var rowVersion = (await Endpoint(specId, id)).GetProperty("rowVersion").GetString();
        await Ok("update_endpoint", Args(specId, ("versionId", versionId), ("endpointId", id), ("path", "/b"), ("method", "put"), ("rowVersion", rowVersion), ("summary", "Put b"), ("internalNotes", "secret")));
        var rowVersion2 = (await Endpoint(specId, id)).GetProperty("rowVersion").GetString();
        await Ok("update_endpoint", Args(specId, ("versionId", versionId), ("endpointId", id), ("path", "/b"), ("method", "put"), ("rowVersion", rowVersion2), ("summary", "Put b")));
        var after = await Endpoint(specId, id);
        Assert.Equal(("/b", "Put b", "secret"), (after.GetProperty("path").GetString(), after.GetProperty("summary").GetString(), after.GetProperty("internalNotes").GetString()));
        await Refused("update_endpoint", Args(specId, ("versionId", versionId), ("endpointId", id), ("path", "/c"), ("method", "get"), ("rowVersion", rowVersion)));
    });

    [Fact]
    public async Task Delete_endpoint_removes_it_and_restore_endpoint_brings_it_back() => await WithSpec(async (specId, versionId) =>
    {
        var id = await NewEndpoint(specId, versionId, "/a");
        await Ok("delete_endpoint", Args(specId, ("versionId", versionId), ("endpointId", id)));
        Assert.Equal(0, (await Endpoints(specId, versionId)).GetArrayLength());
        await Ok("restore_endpoint", Args(specId, ("versionId", versionId), ("endpointId", id)));
        Assert.Equal("/a", ById(await Endpoints(specId, versionId), id).GetProperty("path").GetString());
    });

    [Fact]
    public async Task Move_endpoint_to_folder_moves_in_and_back_to_root() => await WithSpec(async (specId, versionId) =>
    {
        var id = await NewEndpoint(specId, versionId, "/a");
        var folder = Id(await Ok("create_folder", Args(specId, ("versionId", versionId), ("name", "F"))));
        await Ok("move_endpoint_to_folder", Args(specId, ("endpointId", id), ("folderId", folder)));
        Assert.Equal(folder, ById(await Endpoints(specId, versionId), id).GetProperty("folderId").GetString());
        await Ok("move_endpoint_to_folder", Args(specId, ("endpointId", id)));
        Assert.Equal(JsonValueKind.Null, ById(await Endpoints(specId, versionId), id).GetProperty("folderId").ValueKind);
    });

    [Fact]
    public async Task Bulk_update_endpoints_moves_reorders_and_deletes() => await WithSpec(async (specId, versionId) =>
    {
        var a = await NewEndpoint(specId, versionId, "/a");
        var b = await NewEndpoint(specId, versionId, "/b");
        var folder = Id(await Ok("create_folder", Args(specId, ("versionId", versionId), ("name", "F"))));
        Assert.Equal(2, (await Ok("bulk_update_endpoints", Args(specId, ("action", "move"), ("endpointIds", $"{a},{b}"), ("folderId", folder)))).GetProperty("count").GetInt32());
        await Ok("bulk_update_endpoints", Args(specId, ("action", "reorder"), ("endpointIds", $"{b},{a}")));
        var list = await Endpoints(specId, versionId);
        Assert.Equal(folder, ById(list, a).GetProperty("folderId").GetString());
        Assert.True(ById(list, b).GetProperty("sortOrder").GetInt32() < ById(list, a).GetProperty("sortOrder").GetInt32(), list.ToString());
        await Ok("bulk_update_endpoints", Args(specId, ("action", "delete"), ("endpointIds", a)));
        Assert.Equal([b], (await Endpoints(specId, versionId)).EnumerateArray().Select(Id));
        Assert.Contains("action", await Error("bulk_update_endpoints", Args(specId, ("action", "copy"), ("endpointIds", a))));
    });

    [Fact]
    public async Task Bulk_update_endpoints_refuses_to_reorder_a_published_version() => await WithSpec(async (specId, versionId) =>
    {
        var a = await NewEndpoint(specId, versionId, "/a");
        var b = await NewEndpoint(specId, versionId, "/b");
        await Ok("publish_version", Args(specId, ("versionId", versionId)));
        await Error("bulk_update_endpoints", Args(specId, ("action", "reorder"), ("endpointIds", $"{b},{a}")));
    });

    // ── Parameters ───────────────────────────────────────────────────────────────

    private async Task<JsonElement> NewParameter(string specId, string endpointId, string name = "page") =>
        (await Ok("add_parameter", Args(specId, ("endpointId", endpointId), ("name", name), ("location", "query"), ("schemaType", "integer")))).GetProperty("parameter");

    private async Task<JsonElement> Parameters(string specId, string endpointId) =>
        (await Endpoint(specId, endpointId)).GetProperty("parameters");

    [Fact]
    public async Task Add_parameter_adds_it_and_refuses_a_bad_location() => await WithSpec(async (specId, versionId) =>
    {
        var id = await NewEndpoint(specId, versionId, "/a");
        var p = await NewParameter(specId, id);
        Assert.Equal("page", ById(await Parameters(specId, id), Id(p)).GetProperty("name").GetString());
        Assert.Contains("location", await Error("add_parameter", Args(specId, ("endpointId", id), ("name", "q"), ("location", "body"), ("schemaType", "string"))));
    });

    [Fact]
    public async Task Update_parameter_changes_it_and_refuses_a_stale_row_version() => await WithSpec(async (specId, versionId) =>
    {
        var id = await NewEndpoint(specId, versionId, "/a");
        var p = Id(await NewParameter(specId, id));
        var rowVersion = ById(await Parameters(specId, id), p).GetProperty("rowVersion").GetString();
        await Ok("update_parameter", Args(specId, ("endpointId", id), ("parameterId", p), ("name", "size"), ("location", "header"), ("schemaType", "string"), ("rowVersion", rowVersion), ("required", true)));
        var after = ById(await Parameters(specId, id), p);
        Assert.Equal(("size", true), (after.GetProperty("name").GetString(), after.GetProperty("required").GetBoolean()));
        await Refused("update_parameter", Args(specId, ("endpointId", id), ("parameterId", p), ("name", "s"), ("location", "query"), ("schemaType", "string"), ("rowVersion", rowVersion)));
    });

    [Fact]
    public async Task Delete_parameter_removes_it() => await WithSpec(async (specId, versionId) =>
    {
        var id = await NewEndpoint(specId, versionId, "/a");
        var doomed = Id(await NewParameter(specId, id));
        var kept = Id(await NewParameter(specId, id, "size"));
        await Ok("delete_parameter", Args(specId, ("endpointId", id), ("parameterId", doomed)));
        Assert.Equal([kept], (await Parameters(specId, id)).EnumerateArray().Select(Id));
    });

    // ── Request body ─────────────────────────────────────────────────────────────

    [Fact]
    public async Task Set_request_body_creates_then_updates_it() => await WithSpec(async (specId, versionId) =>
    {
        var id = await NewEndpoint(specId, versionId, "/a", "post");
        await Ok("set_request_body", Args(specId, ("endpointId", id), ("contentType", "application/json"), ("schemaJson", """{"type":"object"}""")));
        var rowVersion = (await Endpoint(specId, id)).GetProperty("requestBody").GetProperty("rowVersion").GetString();
        var updated = await Ok("set_request_body", Args(specId, ("endpointId", id), ("contentType", "text/plain"), ("rowVersion", rowVersion), ("description", "Text")));
        Assert.Equal("updated", updated.GetProperty("status").GetString());
        var body = (await Endpoint(specId, id)).GetProperty("requestBody");
        Assert.Equal(("text/plain", "Text"), (body.GetProperty("contentType").GetString(), body.GetProperty("description").GetString()));
        await Error("set_request_body", Args(specId, ("endpointId", id), ("contentType", "text/plain"), ("requestBodyComponentId", Guid.NewGuid().ToString()), ("detachRequestBodyComponent", true)));
    });

    [Fact]
    public async Task Delete_request_body_removes_it() => await WithSpec(async (specId, versionId) =>
    {
        var id = await NewEndpoint(specId, versionId, "/a", "post");
        await Ok("set_request_body", Args(specId, ("endpointId", id), ("contentType", "application/json")));
        await Ok("delete_request_body", Args(specId, ("endpointId", id)));
        Assert.Equal(JsonValueKind.Null, (await Endpoint(specId, id)).GetProperty("requestBody").ValueKind);
    });

    // ── Responses ────────────────────────────────────────────────────────────────

    private async Task<JsonElement> NewResponse(string specId, string endpointId, int status = 200) =>
        (await Ok("add_response", Args(specId, ("endpointId", endpointId), ("statusCode", status), ("description", "ok"), ("schemaJson", """{"type":"string"}""")))).GetProperty("response");

    private async Task<JsonElement> Responses(string specId, string endpointId) =>
        (await Endpoint(specId, endpointId)).GetProperty("responses");

    [Fact]
    public async Task Add_response_adds_it_to_the_endpoint() => await WithSpec(async (specId, versionId) =>
    {
        var id = await NewEndpoint(specId, versionId, "/a");
        var r = await NewResponse(specId, id, 201);
        Assert.Equal(201, ById(await Responses(specId, id), Id(r)).GetProperty("statusCode").GetInt32());
    });

    [Fact]
    public async Task Update_response_keeps_its_headers_and_refuses_a_stale_row_version() => await WithSpec(async (specId, versionId) =>
    {
        var id = await NewEndpoint(specId, versionId, "/a");
        var r = Id(await NewResponse(specId, id));
        await Ok("manage_response_header", Args(specId, ("action", "add"), ("endpointId", id), ("responseId", r), ("name", "X-Rate"), ("schemaType", "integer")));
        var rowVersion = ById(await Responses(specId, id), r).GetProperty("rowVersion").GetString();
        await Ok("update_response", Args(specId, ("endpointId", id), ("responseId", r), ("statusCode", 404), ("rowVersion", rowVersion), ("description", "missing")));
        var after = ById(await Responses(specId, id), r);
        Assert.Equal((404, "missing"), (after.GetProperty("statusCode").GetInt32(), after.GetProperty("description").GetString()));
        Assert.Equal("X-Rate", Assert.Single(after.GetProperty("responseHeaders").EnumerateArray()).GetProperty("name").GetString());
        await Refused("update_response", Args(specId, ("endpointId", id), ("responseId", r), ("statusCode", 500), ("rowVersion", rowVersion)));
    });

    [Fact]
    public async Task Delete_response_removes_it() => await WithSpec(async (specId, versionId) =>
    {
        var id = await NewEndpoint(specId, versionId, "/a");
        var doomed = Id(await NewResponse(specId, id));
        var kept = Id(await NewResponse(specId, id, 400));
        await Ok("delete_response", Args(specId, ("endpointId", id), ("responseId", doomed)));
        Assert.Equal([kept], (await Responses(specId, id)).EnumerateArray().Select(Id));
    });

    [Fact]
    public async Task Manage_response_header_adds_updates_and_deletes() => await WithSpec(async (specId, versionId) =>
    {
        var id = await NewEndpoint(specId, versionId, "/a");
        var r = Id(await NewResponse(specId, id));
        JsonElement Headers(JsonElement responses) => ById(responses, r).GetProperty("responseHeaders");
        var h = Id(await Ok("manage_response_header", Args(specId, ("action", "add"), ("endpointId", id), ("responseId", r), ("name", "X-Rate"), ("schemaType", "integer"))));
        await Ok("manage_response_header", Args(specId, ("action", "update"), ("endpointId", id), ("responseId", r), ("responseHeaderId", h), ("name", "X-Limit"), ("schemaType", "string")));
        Assert.Equal("X-Limit", ById(Headers(await Responses(specId, id)), h).GetProperty("name").GetString());
        Assert.Contains("name", await Error("manage_response_header", Args(specId, ("action", "add"), ("endpointId", id), ("responseId", r), ("schemaType", "string"))));
        await Ok("manage_response_header", Args(specId, ("action", "delete"), ("endpointId", id), ("responseId", r), ("responseHeaderId", h)));
        Assert.Equal(0, Headers(await Responses(specId, id)).GetArrayLength());
    });

    // ── Security ─────────────────────────────────────────────────────────────────

    private async Task<JsonElement> Security(string specId, string endpointId) =>
        (await Endpoint(specId, endpointId)).GetProperty("securitySchemes");

    [Fact]
    public async Task Add_security_scheme_assigns_a_component_by_name() => await WithSpec(async (specId, versionId) =>
    {
        var id = Id((await Endpoints(specId, versionId))[0]);
        await Ok("add_security_scheme", Args(specId, ("endpointId", id), ("securitySchemeName", " BearerAuth ")));
        Assert.Single((await Security(specId, id)).EnumerateArray());
        Assert.Contains("bearerAuth", await Error("add_security_scheme", Args(specId, ("endpointId", id), ("securitySchemeName", "apiKey"))));
        await Error("add_security_scheme", Args(specId, ("endpointId", id)));
    }, Secured);

    [Fact]
    public async Task Remove_endpoint_security_scheme_removes_the_assignment() => await WithSpec(async (specId, versionId) =>
    {
        var id = Id((await Endpoints(specId, versionId))[0]);
        await Ok("add_security_scheme", Args(specId, ("endpointId", id), ("securitySchemeName", "bearerAuth")));
        var assignment = Id((await Security(specId, id))[0]);
        await Ok("remove_endpoint_security_scheme", Args(specId, ("endpointId", id), ("securitySchemeAssignmentId", assignment)));
        Assert.Equal(0, (await Security(specId, id)).GetArrayLength());
    }, Secured);
}
