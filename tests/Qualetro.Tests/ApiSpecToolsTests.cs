using System.Text.Json;
using Xunit;

namespace Qualetro.Tests;

/// <summary>
/// The tools of ApiSpecTools, FolderTools and TagTools, through the one shared server. The Free
/// plan allows three specs a project, so every test deletes the spec it made.
/// </summary>
[Collection(McpServerFixture.Collection)]
public class ApiSpecToolsTests(McpServerFixture server)
{
    /// <summary>
    /// Two paths, one with a path parameter. Sorted, they are "/orders" then "/users/{id}".
    /// Generated tags and the Postman export both rely on there being exactly two.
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
    /// Fails the test when the tool reports an error, and returns its JSON.
    /// </summary>
    private async Task<JsonElement> Ok(string tool, Dictionary<string, object?>? args = null)
    {
        var (json, isError) = await server.Call(tool, args);
        Assert.False(isError, $"{tool}: {json}");
        return json;
    }

    /// <summary>
    /// Fails the test when the tool succeeds, and returns the error text for message checks.
    /// </summary>
    private async Task<string> Error(string tool, Dictionary<string, object?>? args = null)
    {
        var (json, isError) = await server.Call(tool, args);
        Assert.True(isError, $"{tool}: {json}");
        return json.ToString();
    }

    /// <summary>A call the server refuses, whatever its text (an unmapped exception has no JSON).</summary>
    private async Task Refused(string tool, Dictionary<string, object?> args) =>
        Assert.True((await server.Client.CallToolAsync(tool, args)).IsError, tool);

    /// <summary>Runs <paramref name="body"/> on a new spec (made by create_spec, or import_spec of
    /// <paramref name="content"/>) and its first version, then deletes the spec.</summary>
    private async Task WithSpec(Func<string, string, Task> body, string? content = null)
    {
        string specId;
        // With no content, an empty spec is created; otherwise the content is imported.
        if (content is null)
            specId = (await Ok("create_spec", new() { ["name"] = "Spec " + Guid.NewGuid().ToString("N"), ["version"] = "1.0.0" }))
                .GetProperty("specId").GetString()!;
        else
            specId = (await Ok("import_spec", new() { ["content"] = content.Replace("Shop", "Shop " + Guid.NewGuid().ToString("N")) }))
                .GetProperty("specificationId").GetString()!;
        try
        {
            var versionId = (await Ok("get_spec", new() { ["specId"] = specId })).GetProperty("versions")[0].GetProperty("id").GetString()!;
            await body(specId, versionId);
        }
        finally
        {
            // Always deleted, because the Free plan allows only three specs per project.
            await server.Call("delete_spec", new() { ["specId"] = specId });
        }
    }

    /// <summary>
    /// Later pairs overwrite specId or versionId if they use those keys. A null value is still
    /// added as a key.
    /// </summary>
    private static Dictionary<string, object?> Args(string specId, string versionId, params (string Key, object? Value)[] more)
    {
        var args = new Dictionary<string, object?> { ["specId"] = specId, ["versionId"] = versionId };
        foreach (var (k, v) in more) args[k] = v;
        return args;
    }

    /// <summary>
    /// Single throws when the id is missing or appears twice.
    /// </summary>
    private static JsonElement ById(JsonElement items, string id) =>
        items.EnumerateArray().Single(i => i.GetProperty("id").GetString() == id);

    // ── ApiSpecTools ─────────────────────────────────────────────────────────────

    [Fact]
    public async Task Create_spec_returns_its_initial_draft_version_and_refuses_a_bad_openapi_version()
    {
        var name = "Create " + Guid.NewGuid().ToString("N");
        var created = await Ok("create_spec", new() { ["name"] = name, ["version"] = "1.0.0", ["openApiVersion"] = "3.0" });
        var specId = created.GetProperty("specId").GetString();
        try
        {
            Assert.Equal(name, created.GetProperty("name").GetString());
            Assert.False(string.IsNullOrEmpty(created.GetProperty("initialVersionId").GetString()), created.ToString());
            // A second spec with the same name is refused.
            Assert.Contains("already exists", await Error("create_spec", new() { ["name"] = name, ["version"] = "1.0.0" }));
            // "3.0" is accepted above, while "3.1.0" is refused with a message naming
            // openApiVersion.
            Assert.Contains("openApiVersion", await Error("create_spec", new() { ["name"] = "X", ["version"] = "1", ["openApiVersion"] = "3.1.0" }));
        }
        finally { await server.Call("delete_spec", new() { ["specId"] = specId }); }
    }

    [Fact]
    public async Task List_specs_lists_the_project_specs() => await WithSpec(async (specId, _) =>
    {
        var list = await Ok("list_specs");
        Assert.Equal("1.0.0", ById(list.GetProperty("items"), specId).GetProperty("version").GetString());
        // An unknown scope is refused with a message naming scope.
        Assert.Contains("scope", await Error("list_specs", new() { ["scope"] = "team" }));
    });

    [Fact]
    public async Task Get_spec_reads_the_spec_with_its_versions_and_doc_settings() => await WithSpec(async (specId, versionId) =>
    {
        var spec = await Ok("get_spec", new() { ["specId"] = specId });
        Assert.Equal(specId, spec.GetProperty("id").GetString());
        // A new spec has one version.
        Assert.Equal(1, spec.GetProperty("totalCount").GetInt32());
        Assert.False(string.IsNullOrEmpty(spec.GetProperty("rowVersion").GetString()), spec.ToString());
        Assert.Contains("not", await Error("get_spec", new() { ["specId"] = Guid.NewGuid().ToString() }), StringComparison.OrdinalIgnoreCase);
    });

    [Fact]
    public async Task Update_spec_changes_what_is_given_and_clears_blanks() => await WithSpec(async (specId, _) =>
    {
        // Sets a description first so that the next update can show a blank one being cleared.
        await Ok("update_spec", new() { ["specId"] = specId, ["rowVersion"] = (await Ok("get_spec", new() { ["specId"] = specId })).GetProperty("rowVersion").GetString(), ["description"] = "first" });
        var before = await Ok("get_spec", new() { ["specId"] = specId });
        // The empty description becomes null, and the name, which is not given, stays as it was.
        var updated = await Ok("update_spec", new() { ["specId"] = specId, ["rowVersion"] = before.GetProperty("rowVersion").GetString(), ["version"] = "2.0.0", ["description"] = "" });
        var after = await Ok("get_spec", new() { ["specId"] = specId });
        Assert.Equal("2.0.0", after.GetProperty("version").GetString());
        Assert.Equal(before.GetProperty("name").GetString(), after.GetProperty("name").GetString());
        Assert.Equal(JsonValueKind.Null, after.GetProperty("description").ValueKind);
        // The rowVersion an update returns matches the stored one, so it can be used for the next
        // update.
        Assert.Equal(updated.GetProperty("rowVersion").GetString(), after.GetProperty("rowVersion").GetString());
        // The rowVersion from before the last update is stale and must be refused.
        await Refused("update_spec", new() { ["specId"] = specId, ["rowVersion"] = before.GetProperty("rowVersion").GetString(), ["name"] = "Stale" });
    });

    [Fact]
    public async Task Delete_spec_removes_it()
    {
        var specId = (await Ok("create_spec", new() { ["name"] = "Doomed " + Guid.NewGuid().ToString("N"), ["version"] = "1" })).GetProperty("specId").GetString();
        Assert.Equal("deleted", (await Ok("delete_spec", new() { ["specId"] = specId })).GetProperty("message").GetString());
        await Error("get_spec", new() { ["specId"] = specId });
        Assert.DoesNotContain((await Ok("list_specs")).GetProperty("items").EnumerateArray(), s => s.GetProperty("id").GetString() == specId);
    }

    [Fact]
    public async Task Import_spec_creates_its_endpoints_and_validate_only_creates_nothing()
    {
        // With validateOnly, nothing is stored, so the count taken next is the baseline for the
        // real import.
        var dry = await Ok("import_spec", new() { ["content"] = TwoPaths, ["validateOnly"] = true });
        Assert.True(dry.GetProperty("success").GetBoolean(), dry.ToString());
        var count = (await Ok("list_specs")).GetProperty("totalCount").GetInt32();
        await WithSpec(async (specId, versionId) =>
        {
            // The real import adds exactly one spec.
            Assert.Equal(count + 1, (await Ok("list_specs")).GetProperty("totalCount").GetInt32());
            var endpoints = await Ok("list_endpoints", Args(specId, versionId));
            // Order() sorts the paths, so the check does not depend on the order they are stored
            // in.
            Assert.Equal(["/orders", "/users/{id}"], endpoints.GetProperty("endpoints").EnumerateArray().Select(e => e.GetProperty("path").GetString()).Order());
        }, TwoPaths);
        var bad = await server.Call("import_spec", new() { ["content"] = "openapi: 3.0.3\ninfo: { title: X }\npaths: 7" });
        // Malformed paths may come back either as a tool error or as success false; both count as
        // a refusal.
        Assert.True(bad.IsError || !bad.Json.GetProperty("success").GetBoolean(), bad.Json.ToString());
    }

    [Fact]
    public async Task Export_spec_writes_the_paths_as_yaml_json_and_a_postman_collection() => await WithSpec(async (specId, _) =>
    {
        var yaml = await Ok("export_spec", new() { ["specId"] = specId });
        Assert.Contains("/users/{id}", yaml.GetProperty("content").GetString());
        var json = await Ok("export_spec", new() { ["specId"] = specId, ["format"] = "json" });
        var doc = JsonDocument.Parse(json.GetProperty("content").GetString()!).RootElement;
        Assert.True(doc.GetProperty("paths").TryGetProperty("/orders", out JsonElement _), doc.ToString());
        var postmanExport = await Ok("export_spec", new() { ["specId"] = specId, ["format"] = "postman" });
        Assert.EndsWith(".postman_collection.json", postmanExport.GetProperty("fileName").GetString());
        var postman = JsonDocument.Parse(postmanExport.GetProperty("content").GetString()!).RootElement;
        Assert.StartsWith("Shop", postman.GetProperty("info").GetProperty("name").GetString());
        // One Postman item per path in TwoPaths.
        Assert.Equal(2, postman.GetProperty("item").GetArrayLength());
        Assert.Contains("format", await Error("export_spec", new() { ["specId"] = specId, ["format"] = "pdf" }));
    }, TwoPaths);

    [Fact]
    public async Task Export_spec_fills_a_request_body_that_refers_to_a_component_schema() => await WithSpec(async (specId, _) =>
    {
        var postman = JsonDocument.Parse((await Ok("export_spec", new() { ["specId"] = specId, ["format"] = "postman" })).GetProperty("content").GetString()!).RootElement;
        // The request body comes from the $ref'd component schema, so it contains the "sku"
        // property.
        Assert.Contains("\"sku\"", postman.GetProperty("item")[0].GetProperty("request").GetProperty("body").GetProperty("raw").GetString());
        var insomnia = JsonDocument.Parse((await Ok("export_spec", new() { ["specId"] = specId, ["format"] = "insomnia" })).GetProperty("content").GetString()!).RootElement;
        var request = insomnia.GetProperty("resources").EnumerateArray().Single(r => r.GetProperty("_type").GetString() == "request");
        var body = JsonDocument.Parse(request.GetProperty("body").GetProperty("text").GetString()!).RootElement;
        Assert.Equal("string", body.GetProperty("sku").GetString());
        // The self-referencing "parent" property is written as an empty object instead of being
        // expanded.
        Assert.Equal("{}", body.GetProperty("parent").GetRawText());
    }, """
        openapi: 3.0.3
        info: { title: Shop, version: 1.0.0 }
        paths:
          /orders:
            post:
              requestBody: { content: { application/json: { schema: { $ref: '#/components/schemas/Order' } } } }
              responses: { '201': { description: created } }
        components:
          schemas:
            Order: { type: object, properties: { sku: { type: string }, parent: { $ref: '#/components/schemas/Order' } } }
        """);

    [Fact]
    public async Task Validate_spec_checks_content_or_a_stored_spec()
    {
        var valid = await Ok("validate_spec", new() { ["content"] = TwoPaths });
        Assert.True(valid.GetProperty("isValid").GetBoolean(), valid.ToString());
        // Content without an info section is reported as invalid rather than as a tool error.
        var invalid = await Ok("validate_spec", new() { ["content"] = "openapi: 3.0.3\npaths: {}" });
        Assert.False(invalid.GetProperty("isValid").GetBoolean(), invalid.ToString());
        Assert.True(invalid.GetProperty("totalErrorCount").GetInt32() > 0);
        var import = await Ok("validate_spec", new() { ["content"] = TwoPaths, ["mode"] = "import" });
        Assert.Equal(2, import.GetProperty("endpointCount").GetInt32());
        // With neither content nor specId there is nothing to validate, so the tool errors.
        await Error("validate_spec");
        await WithSpec(async (specId, _) =>
            Assert.True((await Ok("validate_spec", new() { ["specId"] = specId })).GetProperty("isValid").GetBoolean()), TwoPaths);
    }

    // ── FolderTools ──────────────────────────────────────────────────────────────

    private async Task<string> NewFolder(string specId, string versionId, string name, string? parent = null) =>
        (await Ok("create_folder", Args(specId, versionId, ("name", name), ("parentFolderId", parent)))).GetProperty("id").GetString()!;

    private async Task<JsonElement> Folders(string specId, string versionId) =>
        (await Ok("list_folders", Args(specId, versionId))).GetProperty("folders");

    [Fact]
    public async Task List_folders_lists_a_version_folders_or_one_folder() => await WithSpec(async (specId, versionId) =>
    {
        var id = await NewFolder(specId, versionId, "Users");
        Assert.Equal("Users", ById(await Folders(specId, versionId), id).GetProperty("name").GetString());
        var one = await Ok("list_folders", Args(specId, versionId, ("folderId", id)));
        Assert.False(string.IsNullOrEmpty(one.GetProperty("folder").GetProperty("rowVersion").GetString()), one.ToString());
    });

    [Fact]
    public async Task Create_folder_nests_under_a_parent() => await WithSpec(async (specId, versionId) =>
    {
        var parent = await NewFolder(specId, versionId, "Parent");
        var child = await NewFolder(specId, versionId, "Child", parent);
        var folders = await Folders(specId, versionId);
        Assert.Equal(parent, ById(folders, child).GetProperty("parentFolderId").GetString());
        // The parent counts its one direct child folder.
        Assert.Equal(1, ById(folders, parent).GetProperty("childFolderCount").GetInt32());
    });

    [Fact]
    public async Task Update_folder_renames_and_keeps_the_icon() => await WithSpec(async (specId, versionId) =>
    {
        var id = (await Ok("create_folder", Args(specId, versionId, ("name", "Old"), ("icon", "📁")))).GetProperty("id").GetString()!;
        var rowVersion = (await Ok("list_folders", Args(specId, versionId, ("folderId", id)))).GetProperty("folder").GetProperty("rowVersion").GetString();
        await Ok("update_folder", Args(specId, versionId, ("folderId", id), ("rowVersion", rowVersion), ("name", "New")));
        var folder = ById(await Folders(specId, versionId), id);
        Assert.Equal(("New", "📁"), (folder.GetProperty("name").GetString(), folder.GetProperty("icon").GetString()));
        // Reusing the rowVersion from before the rename is refused.
        await Refused("update_folder", Args(specId, versionId, ("folderId", id), ("rowVersion", rowVersion), ("name", "Stale")));
    });

    [Fact]
    public async Task Move_folder_moves_under_a_parent_and_back_but_not_under_itself() => await WithSpec(async (specId, versionId) =>
    {
        var a = await NewFolder(specId, versionId, "A");
        var b = await NewFolder(specId, versionId, "B");
        await Ok("move_folder", Args(specId, versionId, ("folderId", b), ("newParentFolderId", a)));
        Assert.Equal(a, ById(await Folders(specId, versionId), b).GetProperty("parentFolderId").GetString());
        // Moving a folder under its own child would make a cycle, so it is refused.
        await Error("move_folder", Args(specId, versionId, ("folderId", a), ("newParentFolderId", b)));
        // Leaving out newParentFolderId moves the folder back to the root, where parentFolderId is
        // null.
        await Ok("move_folder", Args(specId, versionId, ("folderId", b)));
        Assert.Equal(JsonValueKind.Null, ById(await Folders(specId, versionId), b).GetProperty("parentFolderId").ValueKind);
    });

    [Fact]
    public async Task Delete_folder_removes_it_with_its_subfolders() => await WithSpec(async (specId, versionId) =>
    {
        var parent = await NewFolder(specId, versionId, "Parent");
        await NewFolder(specId, versionId, "Child", parent);
        var kept = await NewFolder(specId, versionId, "Kept");
        await Ok("delete_folder", Args(specId, versionId, ("folderId", parent)));
        // The child went with its parent, so only "Kept" remains.
        Assert.Equal([kept], (await Folders(specId, versionId)).EnumerateArray().Select(f => f.GetProperty("id").GetString()));
    });

    [Fact]
    public async Task Reorder_folders_sets_the_order_at_one_level() => await WithSpec(async (specId, versionId) =>
    {
        var a = await NewFolder(specId, versionId, "A");
        var b = await NewFolder(specId, versionId, "B");
        // The ids are comma-separated, and their order becomes the sort order.
        await Ok("reorder_folders", Args(specId, versionId, ("folderIds", $"{b},{a}")));
        var folders = await Folders(specId, versionId);
        Assert.True(ById(folders, b).GetProperty("sortOrder").GetInt32() < ById(folders, a).GetProperty("sortOrder").GetInt32(), folders.ToString());
        // A list holding only blanks and commas is refused.
        await Error("reorder_folders", Args(specId, versionId, ("folderIds", " , ")));
    });

    // ── TagTools ─────────────────────────────────────────────────────────────────

    private async Task<JsonElement> NewTag(string specId, string versionId, string name, string? description = null) =>
        await Ok("create_tag", Args(specId, versionId, ("name", name), ("description", description)));

    private async Task<JsonElement> Tags(string specId, string versionId) =>
        (await Ok("list_tags", Args(specId, versionId))).GetProperty("tags");

    /// <summary>
    /// ToDictionary throws on a repeated path; TwoPaths has distinct paths.
    /// </summary>
    private async Task<Dictionary<string, string>> EndpointIds(string specId, string versionId) =>
        (await Ok("list_endpoints", Args(specId, versionId))).GetProperty("endpoints").EnumerateArray()
            .ToDictionary(e => e.GetProperty("path").GetString()!, e => e.GetProperty("id").GetString()!);

    /// <summary>
    /// Sorted, so assertions can list the tags alphabetically.
    /// </summary>
    private async Task<string[]> EndpointTags(string specId, string versionId, string path) =>
        (await Ok("list_endpoints", Args(specId, versionId))).GetProperty("endpoints").EnumerateArray()
            .Single(e => e.GetProperty("path").GetString() == path).GetProperty("tags").EnumerateArray()
            .Select(t => t.GetString()!).Order().ToArray();

    [Fact]
    public async Task List_tags_lists_a_version_tags() => await WithSpec(async (specId, versionId) =>
    {
        var id = (await NewTag(specId, versionId, "Users", "All about users")).GetProperty("id").GetString()!;
        var tags = await Tags(specId, versionId);
        Assert.Equal("All about users", ById(tags, id).GetProperty("description").GetString());
    });

    [Fact]
    public async Task Get_tag_reads_one_tag() => await WithSpec(async (specId, versionId) =>
    {
        var id = (await NewTag(specId, versionId, "Billing")).GetProperty("id").GetString();
        var tag = await Ok("get_tag", new() { ["specId"] = specId, ["tagId"] = id, ["versionId"] = versionId });
        Assert.Equal("Billing", tag.GetProperty("name").GetString());
        await Error("get_tag", new() { ["specId"] = specId, ["tagId"] = Guid.NewGuid().ToString() });
    });

    [Fact]
    public async Task Create_tag_refuses_a_second_tag_of_the_same_name() => await WithSpec(async (specId, versionId) =>
    {
        var tag = await NewTag(specId, versionId, "Admin");
        Assert.Equal("created", tag.GetProperty("action").GetString());
        await Error("create_tag", Args(specId, versionId, ("name", "Admin")));
    });

    [Fact]
    public async Task Update_tag_description_changes_what_is_given_refuses_a_taken_name_and_renames_the_tag_on_its_endpoints() => await WithSpec(async (specId, versionId) =>
    {
        var tag = await NewTag(specId, versionId, "Users", "Old text");
        await NewTag(specId, versionId, "Admin");
        // "users" is given in lowercase, yet the rename of the "Users" tag below still reaches the
        // endpoints, so tags on endpoints are matched without regard to case.
        await Ok("bulk_update_tags", new() { ["specId"] = specId, ["endpointIds"] = string.Join(',', (await EndpointIds(specId, versionId)).Values), ["tagsToAdd"] = "users,Admin" });
        var id = tag.GetProperty("id").GetString()!;
        var rowVersion = tag.GetProperty("rowVersion").GetString();
        // A rename to a name another tag already has is refused.
        Assert.Contains("already exists", await Error("update_tag_description", Args(specId, versionId, ("tagId", id), ("rowVersion", rowVersion), ("name", "Admin"))));
        // Only the description is given, so the name stays "Users".
        var updated = await Ok("update_tag_description", Args(specId, versionId, ("tagId", id), ("rowVersion", rowVersion), ("description", "People")));
        var after = ById(await Tags(specId, versionId), id);
        Assert.Equal(("Users", "People"), (after.GetProperty("name").GetString(), after.GetProperty("description").GetString()));
        Assert.Equal(updated.GetProperty("rowVersion").GetString(), after.GetProperty("rowVersion").GetString());
        // The rowVersion is stale after the update above.
        await Refused("update_tag_description", Args(specId, versionId, ("tagId", id), ("rowVersion", rowVersion), ("description", "Stale")));
        // A rename needs the rowVersion returned by the last update.
        await Ok("update_tag_description", Args(specId, versionId, ("tagId", id), ("rowVersion", updated.GetProperty("rowVersion").GetString()), ("name", "People")));
        // "/orders" was tagged "users" and "Admin"; after the rename it carries "Admin" and
        // "People".
        Assert.Equal(["Admin", "People"], await EndpointTags(specId, versionId, "/orders"));
        // Both endpoints carry the renamed tag.
        Assert.Equal(2, ById(await Tags(specId, versionId), id).GetProperty("endpointCount").GetInt32());
    }, TwoPaths);

    [Fact]
    public async Task Delete_tag_removes_it_from_its_endpoints() => await WithSpec(async (specId, versionId) =>
    {
        var doomed = (await NewTag(specId, versionId, "Doomed")).GetProperty("id").GetString();
        var kept = (await NewTag(specId, versionId, "Kept")).GetProperty("id").GetString();
        await Ok("bulk_update_tags", new() { ["specId"] = specId, ["endpointIds"] = string.Join(',', (await EndpointIds(specId, versionId)).Values), ["tagsToAdd"] = "Doomed,Kept" });
        await Ok("delete_tag", Args(specId, versionId, ("tagId", doomed)));
        Assert.Equal([kept], (await Tags(specId, versionId)).EnumerateArray().Select(t => t.GetProperty("id").GetString()));
        await Error("get_tag", new() { ["specId"] = specId, ["tagId"] = doomed });
        Assert.Equal(["Kept"], await EndpointTags(specId, versionId, "/users/{id}"));
        // Deleting the tag also removes it from the exported document.
        Assert.DoesNotContain("Doomed", (await Ok("export_spec", new() { ["specId"] = specId })).GetProperty("content").GetString());
    }, TwoPaths);

    [Fact]
    public async Task Reorder_tags_sets_their_display_order() => await WithSpec(async (specId, versionId) =>
    {
        var a = (await NewTag(specId, versionId, "A")).GetProperty("id").GetString();
        var b = (await NewTag(specId, versionId, "B")).GetProperty("id").GetString();
        // The reply counts the two reordered tags.
        Assert.Equal(2, (await Ok("reorder_tags", Args(specId, versionId, ("tagIds", $"{b},{a}")))).GetProperty("count").GetInt32());
        Assert.Equal([b, a], (await Tags(specId, versionId)).EnumerateArray().OrderBy(t => t.GetProperty("order").GetInt32()).Select(t => t.GetProperty("id").GetString()));
    });

    [Fact]
    public async Task Generate_tags_from_paths_adds_a_tag_a_first_segment_and_keeps_existing_ones() => await WithSpec(async (specId, versionId) =>
    {
        await NewTag(specId, versionId, "users");
        var generated = await Ok("generate_tags_from_paths", Args(specId, versionId));
        // The existing "users" tag is reused as it is, not as "Users", and only "Orders" is new.
        Assert.Equal(["users", "Orders"], generated.GetProperty("tags").EnumerateArray().Select(t => t.GetProperty("name").GetString()));
        // Two tags in all, so no duplicate was created for "users".
        Assert.Equal(2, (await Tags(specId, versionId)).GetArrayLength());
    }, TwoPaths);

    [Fact]
    public async Task Set_endpoint_tags_replaces_an_endpoint_tags() => await WithSpec(async (specId, versionId) =>
    {
        var users = (await EndpointIds(specId, versionId))["/users/{id}"];
        // Builds the JSON array holding one assignment for the "/users/{id}" endpoint.
        string Set(params string[] tags) => JsonSerializer.Serialize(new[] { new { endpointId = users, tags } });
        await Ok("set_endpoint_tags", Args(specId, versionId, ("assignmentsJson", Set("Users", "Admin"))));
        // A second call replaces the endpoint's tags rather than adding to them, so only "Admin"
        // is left.
        await Ok("set_endpoint_tags", Args(specId, versionId, ("assignmentsJson", Set("Admin"))));
        Assert.Equal(["Admin"], await EndpointTags(specId, versionId, "/users/{id}"));
        // Malformed JSON is refused with a message naming assignmentsJson.
        Assert.Contains("assignmentsJson", await Error("set_endpoint_tags", Args(specId, versionId, ("assignmentsJson", "{"))));
    }, TwoPaths);

    [Fact]
    public async Task Bulk_update_tags_adds_and_removes_across_endpoints() => await WithSpec(async (specId, versionId) =>
    {
        var ids = await EndpointIds(specId, versionId);
        var both = string.Join(",", ids.Values);
        // The space after the comma is trimmed, so the tags are stored as "Public" and "Beta".
        await Ok("bulk_update_tags", new() { ["specId"] = specId, ["endpointIds"] = both, ["tagsToAdd"] = "Public, Beta" });
        // The removal applies only to the listed "/orders" endpoint.
        await Ok("bulk_update_tags", new() { ["specId"] = specId, ["endpointIds"] = ids["/orders"], ["tagsToRemove"] = "Beta" });
        Assert.Equal(["Beta", "Public"], await EndpointTags(specId, versionId, "/users/{id}"));
        Assert.Equal(["Public"], await EndpointTags(specId, versionId, "/orders"));
        // With neither tags to add nor tags to remove, the call is refused.
        await Error("bulk_update_tags", new() { ["specId"] = specId, ["endpointIds"] = both });
    }, TwoPaths);
}
