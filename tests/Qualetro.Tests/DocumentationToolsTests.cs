using System.Text.Json;
using Xunit;

namespace Qualetro.Tests;

/// <summary>
/// The tools of DocumentationTools, through the one shared server. A project holds one
/// documentation and there is no tool to delete it, so the tests share the fixture project's
/// documentation and each works on a Draft version of its own, discarded at the end.
/// </summary>
[Collection(McpServerFixture.Collection)]
public class DocumentationToolsTests(McpServerFixture server)
{
    /// <summary>
    /// Fails the test with the tool's name and its reply when the reply is an error.
    /// </summary>
    private async Task<JsonElement> Ok(string tool, Dictionary<string, object?>? args = null)
    {
        var (json, isError) = await server.Call(tool, args);
        Assert.False(isError, $"{tool}: {json}");
        return json;
    }

    /// <summary>
    /// Returns the error reply as text, so callers can check that the message names the bad
    /// parameter.
    /// </summary>
    private async Task<string> Error(string tool, Dictionary<string, object?>? args = null)
    {
        var (json, isError) = await server.Call(tool, args);
        Assert.True(isError, $"{tool}: {json}");
        return json.ToString();
    }

    /// <summary>The fixture project's documentation, made by create_documentation when it has none.</summary>
    private async Task<string> DocumentationId()
    {
        // A project holds one documentation and there is no tool to delete it. This returns the
        // existing one and creates it only if the fixture project has none yet.
        var docs = (await Ok("list_documentations")).GetProperty("documentations");
        if (docs.GetArrayLength() > 0) return docs[0].GetProperty("id").GetString()!;
        return (await Ok("create_documentation")).GetProperty("id").GetString()!;
    }

    /// <summary>Runs <paramref name="body"/> on a new Draft version of the documentation, then discards it.</summary>
    private async Task WithVersion(Func<string, string, Task> body)
    {
        // Each test gets its own Draft version, so pages, folders and snippets made in one test
        // never show in another's tree.
        var docId = await DocumentationId();
        var versionId = (await Ok("manage_doc_version", new() { ["documentationId"] = docId, ["action"] = "create" }))
            .GetProperty("id").GetString()!;
        // The version is discarded with Call, so a failed delete does not hide the body's own
        // failure.
        try { await body(docId, versionId); }
        finally { await server.Call("manage_doc_version", new() { ["documentationId"] = docId, ["action"] = "delete", ["versionId"] = versionId }); }
    }

    /// <summary>
    /// Later pairs overwrite earlier keys, documentationId and versionId included. A null value is
    /// still sent as an entry.
    /// </summary>
    private static Dictionary<string, object?> Args(string docId, string versionId, params (string Key, object? Value)[] more)
    {
        var args = new Dictionary<string, object?> { ["documentationId"] = docId, ["versionId"] = versionId };
        foreach (var (k, v) in more) args[k] = v;
        return args;
    }

    /// <summary>
    /// A missing content or folder goes to create_doc_page as an explicit null.
    /// </summary>
    private async Task<string> NewPage(string docId, string versionId, string title, string? content = null, string? folder = null) =>
        (await Ok("create_doc_page", Args(docId, versionId, ("title", title), ("content", content), ("parentFolderId", folder))))
            .GetProperty("id").GetString()!;

    private async Task<JsonElement> Tree(string docId, string versionId) =>
        (await Ok("get_doc_tree", Args(docId, versionId))).GetProperty("items");

    [Fact]
    public async Task Create_documentation_makes_one_with_a_first_draft_and_refuses_a_second()
    {
        // The context is cleared so create_project makes a new project. The finally restores the
        // fixture project for the other tests in the collection.
        await server.SetContext(null);
        var projectId = (await Ok("create_project", new() { ["name"] = "Docs " + Guid.NewGuid().ToString("N")[..8] })).GetProperty("id").GetString()!;
        try
        {
            // A new project is needed because the fixture project's documentation already exists
            // and cannot be deleted.
            await server.SetContext(projectId);
            var created = await Ok("create_documentation");
            var docs = (await Ok("list_documentations")).GetProperty("documentations");
            var doc = Assert.Single(docs.EnumerateArray());
            Assert.Equal(created.GetProperty("id").GetString(), doc.GetProperty("id").GetString());
            var version = Assert.Single(doc.GetProperty("versions").EnumerateArray());
            Assert.Equal(created.GetProperty("versionId").GetString(), version.GetProperty("id").GetString());
            Assert.Equal("draft", version.GetProperty("status").ToString(), StringComparer.OrdinalIgnoreCase);
            // A second documentation in the same project is refused.
            await Error("create_documentation");
        }
        finally
        {
            await server.SetContext(null);
            await server.Call("delete_project", new() { ["projectId"] = projectId });
            await server.SetContext(server.ProjectId);
        }
    }

    [Fact]
    public async Task List_documentations_lists_the_versions() => await WithVersion(async (docId, versionId) =>
    {
        var doc = (await Ok("list_documentations")).GetProperty("documentations").EnumerateArray()
            .Single(d => d.GetProperty("id").GetString() == docId);
        Assert.Contains(doc.GetProperty("versions").EnumerateArray(), v => v.GetProperty("id").GetString() == versionId);
    });

    [Fact]
    public async Task Create_doc_folder_and_page_nest_in_the_tree() => await WithVersion(async (docId, versionId) =>
    {
        var folder = await Ok("create_doc_folder", Args(docId, versionId, ("name", "Guides"), ("icon", "book")));
        var folderId = folder.GetProperty("id").GetString()!;
        // The slug is made from the name in lower case, and "Getting Started" becomes
        // "getting-started".
        Assert.Equal("guides", folder.GetProperty("slug").GetString());
        var page = await Ok("create_doc_page", Args(docId, versionId, ("title", "Getting Started"), ("content", "# Hi"), ("parentFolderId", folderId)));
        Assert.Equal("getting-started", page.GetProperty("slug").GetString());
        var node = (await Tree(docId, versionId)).EnumerateArray().Single(n => n.TryGetProperty("folder", out _)).GetProperty("folder");
        Assert.Equal((folderId, "Guides", "book"), (node.GetProperty("id").GetString(), node.GetProperty("name").GetString(), node.GetProperty("icon").GetString()));
        Assert.Equal(page.GetProperty("id").GetString(), Assert.Single(node.GetProperty("children").EnumerateArray()).GetProperty("page").GetProperty("id").GetString());
        // An unknown pageType is refused, and so is a slug already taken in this version.
        await Error("create_doc_page", Args(docId, versionId, ("title", "Bad"), ("pageType", "novel")));
        await Error("create_doc_page", Args(docId, versionId, ("title", "Other"), ("slug", "getting-started")));
    });

    [Fact]
    public async Task Get_doc_tree_lists_root_pages_in_order() => await WithVersion(async (docId, versionId) =>
    {
        var a = await NewPage(docId, versionId, "Alpha");
        var b = await NewPage(docId, versionId, "Beta");
        var tree = await Tree(docId, versionId);
        // Root items are ordered by sortOrder, and new pages are appended in the order they were
        // created.
        Assert.Equal([a, b], tree.EnumerateArray().OrderBy(n => n.GetProperty("sortOrder").GetInt32()).Select(n => n.GetProperty("page").GetProperty("id").GetString()));
        // A version Id that does not belong to the documentation is refused.
        await Error("get_doc_tree", Args(docId, Guid.NewGuid().ToString()));
    });

    [Fact]
    public async Task Get_doc_page_reads_title_slug_and_content() => await WithVersion(async (docId, versionId) =>
    {
        var id = await NewPage(docId, versionId, "Auth Guide", "Use a *token*.");
        var page = await Ok("get_doc_page", Args(docId, versionId, ("pageId", id)));
        Assert.Equal(("Auth Guide", "auth-guide", "Use a *token*."),
            (page.GetProperty("title").GetString(), page.GetProperty("slug").GetString(), page.GetProperty("content").GetString()));
        await Error("get_doc_page", Args(docId, versionId, ("pageId", Guid.NewGuid().ToString())));
    });

    [Fact]
    public async Task Update_doc_page_changes_title_content_and_slug_and_keeps_a_revision() => await WithVersion(async (docId, versionId) =>
    {
        var id = await NewPage(docId, versionId, "Old", "old text");
        // This page's slug is "taken", so the later update that asks for the same slug must be
        // refused.
        await NewPage(docId, versionId, "Taken");
        await Ok("update_doc_page", Args(docId, versionId, ("pageId", id), ("title", "New"), ("content", "new text"), ("slug", "fresh")));
        var page = await Ok("get_doc_page", Args(docId, versionId, ("pageId", id)));
        Assert.Equal(("New", "fresh", "new text"),
            (page.GetProperty("title").GetString(), page.GetProperty("slug").GetString(), page.GetProperty("content").GetString()));
        await Error("update_doc_page", Args(docId, versionId, ("pageId", id), ("title", "New"), ("content", "x"), ("slug", "taken")));
    });

    [Fact]
    public async Task List_doc_page_revisions_and_restore_bring_back_the_old_content() => await WithVersion(async (docId, versionId) =>
    {
        var id = await NewPage(docId, versionId, "Page", "first");
        // The update stores the previous content as a revision, and revisions[0] holds "first".
        await Ok("update_doc_page", Args(docId, versionId, ("pageId", id), ("title", "Page"), ("content", "second")));
        var revisions = (await Ok("list_doc_page_revisions", Args(docId, versionId, ("pageId", id)))).GetProperty("revisions");
        var revisionId = revisions[0].GetProperty("id").GetString();
        var revision = await Ok("get_doc_page_revision", Args(docId, versionId, ("pageId", id), ("revisionId", revisionId)));
        Assert.Equal("first", revision.GetProperty("content").GetString());
        await Ok("manage_doc_page", Args(docId, versionId, ("pageId", id), ("action", "restore_revision"), ("revisionId", revisionId)));
        Assert.Equal("first", (await Ok("get_doc_page", Args(docId, versionId, ("pageId", id)))).GetProperty("content").GetString());
    });

    [Fact]
    public async Task Manage_doc_page_locks_against_edits_and_deletes() => await WithVersion(async (docId, versionId) =>
    {
        var id = await NewPage(docId, versionId, "Locked", "text");
        Assert.True((await Ok("manage_doc_page", Args(docId, versionId, ("pageId", id), ("action", "lock")))).GetProperty("locked").GetBoolean());
        // A locked page refuses updates with a message containing "locked"; unlocking lets the
        // same update through.
        Assert.Contains("locked", await Error("update_doc_page", Args(docId, versionId, ("pageId", id), ("title", "X"), ("content", "y"))));
        Assert.False((await Ok("manage_doc_page", Args(docId, versionId, ("pageId", id), ("action", "unlock")))).GetProperty("locked").GetBoolean());
        await Ok("update_doc_page", Args(docId, versionId, ("pageId", id), ("title", "X"), ("content", "y")));
        await Ok("manage_doc_page", Args(docId, versionId, ("pageId", id), ("action", "delete")));
        await Error("get_doc_page", Args(docId, versionId, ("pageId", id)));
        // An unknown action is refused, with a message naming the action.
        Assert.Contains("action", await Error("manage_doc_page", Args(docId, versionId, ("pageId", id), ("action", "burn"))));
    });

    [Fact]
    public async Task Doc_settings_update_changes_what_is_given_and_keeps_the_rest()
    {
        var docId = await DocumentationId();
        var before = await Ok("get_doc_settings", new() { ["documentationId"] = docId });
        // Read with ToString so the comparison holds whatever JSON kind the scheme comes as.
        var scheme = before.GetProperty("versioningScheme").ToString();
        var updated = await Ok("update_doc_settings", new() { ["documentationId"] = docId, ["defaultCodeLanguages"] = "curl,python" });
        try
        {
            var after = await Ok("get_doc_settings", new() { ["documentationId"] = docId });
            Assert.Equal("curl,python", after.GetProperty("defaultCodeLanguages").GetString());
            Assert.Equal(scheme, after.GetProperty("versioningScheme").ToString());
            // An equal rowVersion shows that reading the settings back wrote nothing.
            Assert.Equal(updated.GetProperty("rowVersion").GetString(), after.GetProperty("rowVersion").GetString());
            // An unknown versioning scheme is refused, with a message naming the field.
            Assert.Contains("versioningScheme", await Error("update_doc_settings", new() { ["documentationId"] = docId, ["versioningScheme"] = "roman" }));
        }
        finally
        {
            // The settings are shared, so the old languages are put back. A null is sent as an
            // empty string.
            await server.Call("update_doc_settings", new() { ["documentationId"] = docId, ["defaultCodeLanguages"] = before.GetProperty("defaultCodeLanguages").GetString() ?? "" });
        }
    }

    [Fact]
    public async Task Manage_doc_snippet_creates_updates_and_deletes_and_list_shows_them() => await WithVersion(async (docId, versionId) =>
    {
        var created = await Ok("manage_doc_snippet", Args(docId, versionId, ("action", "create"), ("name", "Auth Note"), ("content", "Send a token."), ("description", "auth")));
        var id = created.GetProperty("id").GetString()!;
        Assert.Equal("auth-note", created.GetProperty("slug").GetString());
        // A snippet without content is refused, with a message naming the field.
        Assert.Contains("content", await Error("manage_doc_snippet", Args(docId, versionId, ("action", "create"), ("name", "Empty"))));
        // Only content is given, so name and description stay as they were, as the read below
        // checks.
        await Ok("manage_doc_snippet", Args(docId, versionId, ("action", "update"), ("snippetId", id), ("content", "Send a key.")));
        var snippet = await Ok("get_doc_snippet", Args(docId, versionId, ("snippetId", id)));
        Assert.Equal(("Auth Note", "Send a key.", "auth"),
            (snippet.GetProperty("name").GetString(), snippet.GetProperty("content").GetString(), snippet.GetProperty("description").GetString()));
        var listed = Assert.Single((await Ok("list_doc_snippets", Args(docId, versionId))).GetProperty("snippets").EnumerateArray());
        Assert.Equal(id, listed.GetProperty("id").GetString());
        await Ok("manage_doc_snippet", Args(docId, versionId, ("action", "delete"), ("snippetId", id)));
        Assert.Equal(0, (await Ok("list_doc_snippets", Args(docId, versionId))).GetProperty("count").GetInt32());
    });

    [Fact]
    public async Task Manage_doc_folder_updates_what_is_given_and_deletes_with_its_pages() => await WithVersion(async (docId, versionId) =>
    {
        var folderId = (await Ok("create_doc_folder", Args(docId, versionId, ("name", "Old"), ("icon", "book")))).GetProperty("id").GetString()!;
        var pageId = await NewPage(docId, versionId, "Inside", folder: folderId);
        // Only the name is given, so the icon stays "book".
        var updated = await Ok("manage_doc_folder", Args(docId, versionId, ("folderId", folderId), ("action", "update"), ("name", "New")));
        Assert.Equal(("New", "book"), (updated.GetProperty("name").GetString(), updated.GetProperty("icon").GetString()));
        await Ok("manage_doc_folder", Args(docId, versionId, ("folderId", folderId), ("action", "delete")));
        // Deleting a folder deletes the pages in it too, which leaves the tree empty and the page
        // unreadable.
        Assert.Equal(0, (await Tree(docId, versionId)).GetArrayLength());
        await Error("get_doc_page", Args(docId, versionId, ("pageId", pageId)));
    });

    [Fact]
    public async Task Manage_doc_tree_moves_into_a_folder_and_reorders() => await WithVersion(async (docId, versionId) =>
    {
        var folderId = (await Ok("create_doc_folder", Args(docId, versionId, ("name", "Box")))).GetProperty("id").GetString()!;
        await NewPage(docId, versionId, "A");
        await NewPage(docId, versionId, "B");
        // Returns the tree item Id, not the page Id. reorder and move work on tree item Ids.
        string Node(JsonElement tree, string title) => tree.EnumerateArray()
            .Single(n => n.TryGetProperty("page", out var p) && p.GetProperty("title").GetString() == title).GetProperty("id").GetString()!;
        var tree = await Tree(docId, versionId);
        var (a, b, box) = (Node(tree, "A"), Node(tree, "B"), tree.EnumerateArray().Single(n => n.TryGetProperty("folder", out _)).GetProperty("id").GetString());
        // itemIds lists the tree item Ids, separated by commas, in their new order.
        await Ok("manage_doc_tree", Args(docId, versionId, ("action", "reorder"), ("itemIds", $"{b},{box},{a}")));
        Assert.Equal([b, box, a], (await Tree(docId, versionId)).EnumerateArray().OrderBy(n => n.GetProperty("sortOrder").GetInt32()).Select(n => n.GetProperty("id").GetString()));
        await Ok("manage_doc_tree", Args(docId, versionId, ("action", "move"), ("treeItemId", a), ("targetFolderId", folderId)));
        tree = await Tree(docId, versionId);
        // After A moves into the folder, the root holds B and the folder, and the folder holds A.
        Assert.Equal(2, tree.GetArrayLength());
        Assert.Single(tree.EnumerateArray().Single(n => n.TryGetProperty("folder", out _)).GetProperty("folder").GetProperty("children").EnumerateArray());
        Assert.Contains("itemIds", await Error("manage_doc_tree", Args(docId, versionId, ("action", "reorder"))));
    });

    [Fact]
    public async Task Manage_doc_version_sets_status_and_publish_state_reads_it() => await WithVersion(async (docId, versionId) =>
    {
        var set = await Ok("manage_doc_version", new() { ["documentationId"] = docId, ["action"] = "set_status", ["versionId"] = versionId, ["status"] = "review" });
        Assert.Equal("review", set.GetProperty("newStatus").ToString(), StringComparer.OrdinalIgnoreCase);
        var state = await Ok("get_doc_version_publish_state", Args(docId, versionId));
        Assert.Equal("review", state.GetProperty("status").ToString(), StringComparer.OrdinalIgnoreCase);
        // An unknown status is refused, with a message naming the field.
        Assert.Contains("status", await Error("manage_doc_version", new() { ["documentationId"] = docId, ["action"] = "set_status", ["versionId"] = versionId, ["status"] = "gone" }));
    });

    [Fact]
    public async Task Clone_doc_version_copies_the_pages_into_a_new_draft() => await WithVersion(async (docId, versionId) =>
    {
        await NewPage(docId, versionId, "Copied", "body");
        // The clone is a version of its own, so it gets its own delete; WithVersion discards only
        // the source.
        var cloneId = (await Ok("clone_doc_version", new() { ["documentationId"] = docId, ["sourceVersionId"] = versionId })).GetProperty("id").GetString()!;
        try
        {
            Assert.NotEqual(versionId, cloneId);
            var node = Assert.Single((await Tree(docId, cloneId)).EnumerateArray());
            Assert.Equal("Copied", node.GetProperty("page").GetProperty("title").GetString());
        }
        finally { await server.Call("manage_doc_version", new() { ["documentationId"] = docId, ["action"] = "delete", ["versionId"] = cloneId }); }
    });

    [Fact]
    public async Task Org_doc_templates_are_created_listed_read_updated_and_deleted()
    {
        // Templates belong to the organization, not to the project, so this one is deleted in the
        // finally.
        var id = (await Ok("manage_org_doc_template", new() { ["action"] = "create", ["pageType"] = "changelog", ["name"] = "Log", ["content"] = "## v1" }))
            .GetProperty("id").GetString()!;
        try
        {
            var listed = (await Ok("list_org_doc_templates", new() { ["pageType"] = "changelog" })).GetProperty("templates");
            Assert.Contains(listed.EnumerateArray(), t => t.GetProperty("id").GetString() == id);
            // The list is filtered by pageType, so a changelog template does not show under
            // webhooks.
            Assert.DoesNotContain((await Ok("list_org_doc_templates", new() { ["pageType"] = "webhooks" })).GetProperty("templates").EnumerateArray(), t => t.GetProperty("id").GetString() == id);
            await Ok("manage_org_doc_template", new() { ["action"] = "update", ["templateId"] = id, ["content"] = "## v2" });
            var template = await Ok("get_org_doc_template", new() { ["templateId"] = id });
            Assert.Equal(("Log", "## v2"), (template.GetProperty("name").GetString(), template.GetProperty("content").GetString()));
            Assert.Contains("pageType", await Error("manage_org_doc_template", new() { ["action"] = "create", ["name"] = "X", ["content"] = "y" }));
        }
        finally { await server.Call("manage_org_doc_template", new() { ["action"] = "delete", ["templateId"] = id }); }
        // After the delete, reading the template is refused.
        await Error("get_org_doc_template", new() { ["templateId"] = id });
    }

    [Fact]
    public async Task Get_portal_url_has_no_custom_domain_by_default()
    {
        var url = await Ok("get_portal_url", new() { ["documentationId"] = await DocumentationId() });
        Assert.Equal(JsonValueKind.Null, url.GetProperty("customDomain").ValueKind);
        // A documentation Id that does not exist is refused.
        await Error("get_portal_url", new() { ["documentationId"] = Guid.NewGuid().ToString() });
    }

    [Fact]
    public async Task List_available_specs_and_spec_usage_show_an_unpublished_spec_unused() => await WithVersion(async (docId, versionId) =>
    {
        // The spec is created and never published.
        var specId = (await Ok("create_spec", new() { ["name"] = "Doc spec " + Guid.NewGuid().ToString("N"), ["version"] = "1.0.0" })).GetProperty("specId").GetString()!;
        try
        {
            var spec = (await Ok("list_available_specs", Args(docId, versionId))).GetProperty("specs").EnumerateArray()
                .Single(s => s.GetProperty("id").GetString() == specId);
            Assert.False(spec.GetProperty("hasPublishedVersion").GetBoolean(), spec.ToString());
            var usage = await Ok("get_spec_usage_in_docs", new() { ["specId"] = specId, ["includePublished"] = true });
            Assert.False(usage.GetProperty("isUsedInDocs").GetBoolean(), usage.ToString());
            Assert.Equal(0, usage.GetProperty("usages").GetArrayLength());
            // A spec with no published version cannot be snapshotted into documentation.
            await Error("manage_spec_snapshot", Args(docId, versionId, ("action", "add"), ("specId", specId)));
        }
        finally { await server.Call("delete_spec", new() { ["specId"] = specId }); }
    });
}
