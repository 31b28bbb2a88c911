using System.Text.Json;
using ModelContextProtocol.Client;
using ModelContextProtocol.Protocol;
using Xunit;

namespace Qualetro.Tests;

/// <summary>
/// The host project's documentation on the in-process program: a version taken from Draft through
/// Review to Published, then read back as the portal's agents read it.
/// </summary>
[Collection(ProgramHost.Collection)]
public class DocumentationPublishTests(ProgramHost host)
{
    [Fact]
    public async Task A_version_goes_from_draft_through_review_and_approval_to_published_and_is_read_back()
    {
        var docs = new HostDocs(host);
        var docId = await docs.DocumentationId();
        var versionId = (await docs.Ok("manage_doc_version", new() { ["documentationId"] = docId, ["action"] = "create" })).GetProperty("id").GetString()!;
        var slug = "rate-limits-" + Guid.NewGuid().ToString("N")[..6];
        await docs.Ok("create_doc_page", new() { ["documentationId"] = docId, ["versionId"] = versionId, ["title"] = "Rate Limits", ["slug"] = slug, ["content"] = "Requests are limited to 100 per minute." });
        var version = new Dictionary<string, object?> { ["documentationId"] = docId, ["versionId"] = versionId };

        Assert.Contains("Review", await docs.Error("publish_doc_version", version));
        await docs.Ok("update_doc_settings", new() { ["documentationId"] = docId, ["requireApproval"] = true });
        try
        {
            await docs.Ok("manage_doc_version", new(version) { ["action"] = "set_status", ["status"] = "review" });
            Assert.Contains("approv", await docs.Error("publish_doc_version", version));
            await docs.Ok("manage_doc_version", new(version) { ["action"] = "approve" });
            await docs.Ok("publish_doc_version", version);
        }
        finally { await docs.Ok("update_doc_settings", new() { ["documentationId"] = docId, ["requireApproval"] = false }); }
        Assert.Equal("published", (await docs.Ok("get_doc_version_publish_state", version)).GetProperty("status").ToString(), StringComparer.OrdinalIgnoreCase);

        var found = await docs.Ok("search_portal_docs", new() { ["documentationId"] = docId, ["query"] = "per minute" });
        Assert.Contains(found.GetProperty("results").EnumerateArray(), r => r.GetProperty("slug").GetString() == slug);
        var page = await docs.Ok("get_portal_page", new() { ["documentationId"] = docId, ["pageSlug"] = slug });
        Assert.Equal("Requests are limited to 100 per minute.", page.GetProperty("page").GetProperty("content").GetString());
        Assert.Equal("not_found", (await docs.Ok("get_portal_page", new() { ["documentationId"] = docId, ["pageSlug"] = "no-such-page" })).GetProperty("error").GetString());
        var resource = await host.Client.ReadResourceAsync($"qualetro://docs/{docId}/pages");
        Assert.Contains("Requests are limited to 100 per minute.", ((TextResourceContents)resource.Contents[0]).Text);
    }

    [Fact]
    public async Task A_published_spec_is_snapshotted_into_a_draft_arranged_refreshed_and_removed()
    {
        var docs = new HostDocs(host);
        var specId = (await docs.Ok("create_spec", new() { ["name"] = "Snap " + Guid.NewGuid().ToString("N")[..8], ["version"] = "1.0.0" })).GetProperty("specId").GetString()!;
        var version = new Dictionary<string, object?> { ["documentationId"] = await docs.DocumentationId() };
        version["versionId"] = (await docs.Ok("manage_doc_version", new(version) { ["action"] = "create" })).GetProperty("id").GetString();
        try
        {
            var specVersionId = (await docs.Ok("get_spec", new() { ["specId"] = specId })).GetProperty("versions")[0].GetProperty("id").GetString();
            await docs.Ok("create_endpoint", new() { ["specId"] = specId, ["versionId"] = specVersionId, ["path"] = "/users", ["method"] = "get" });
            await docs.Ok("publish_version", new() { ["specId"] = specId, ["versionId"] = specVersionId });

            var snapshotId = (await docs.Ok("manage_spec_snapshot", new(version) { ["action"] = "add", ["specId"] = specId, ["playgroundEnabled"] = true })).GetProperty("id").GetString();
            async Task<JsonElement> Snapshot() => (await docs.Ok("get_doc_tree", version)).GetProperty("items").EnumerateArray()
                .Single(n => n.TryGetProperty("specSnapshot", out _)).GetProperty("specSnapshot");
            var node = await Snapshot();
            Assert.Equal((snapshotId, 1, true), (node.GetProperty("id").GetString(), node.GetProperty("endpointCount").GetInt32(), node.GetProperty("playgroundEnabled").GetBoolean()));
            Assert.True((await docs.Ok("get_spec_usage_in_docs", new() { ["specId"] = specId })).GetProperty("isUsedInDocs").GetBoolean());
            await docs.Ok("manage_doc_version", new(version) { ["action"] = "set_status", ["status"] = "review" });
            Assert.True((await docs.Ok("get_spec_usage_in_docs", new() { ["specId"] = specId })).GetProperty("isUsedInDocs").GetBoolean());
            await docs.Ok("manage_doc_version", new(version) { ["action"] = "set_status", ["status"] = "draft" });

            var snapshot = new Dictionary<string, object?>(version) { ["snapshotId"] = snapshotId };
            await docs.Ok("manage_snapshot_content", new(snapshot) { ["action"] = "set_folder_description", ["folderPath"] = "Users", ["content"] = "Who signs in." });
            await docs.Ok("manage_spec_snapshot", new(snapshot) { ["action"] = "update", ["playgroundEnabled"] = false, ["refresh"] = true });
            await docs.Ok("manage_spec_snapshot", new(snapshot) { ["action"] = "set_auto_sync", ["autoSyncEnabled"] = true });
            Assert.False((await Snapshot()).GetProperty("playgroundEnabled").GetBoolean());

            // The next spec version's publish syncs the snapshot on its own.
            var nextId = (await docs.Ok("create_version", new() { ["specId"] = specId, ["versionNumber"] = "1.1.0" })).GetProperty("id").GetString();
            await docs.Ok("create_endpoint", new() { ["specId"] = specId, ["versionId"] = nextId, ["path"] = "/orders", ["method"] = "post" });
            await docs.Ok("publish_version", new() { ["specId"] = specId, ["versionId"] = nextId });
            for (var i = 0; i < 100 && (await Snapshot()).GetProperty("endpointCount").GetInt32() < 2; i++) await Task.Delay(200);
            Assert.Equal(2, (await Snapshot()).GetProperty("endpointCount").GetInt32());
            Assert.Contains("autoSyncEnabled", await docs.Error("manage_spec_snapshot", new(snapshot) { ["action"] = "set_auto_sync" }));
            await docs.Ok("manage_spec_snapshot", new(snapshot) { ["action"] = "remove" });
            Assert.Equal(0, (await docs.Ok("get_doc_tree", version)).GetProperty("items").GetArrayLength());
        }
        finally
        {
            await host.Call("manage_doc_version", new(version) { ["action"] = "delete" });
            await host.Call("delete_spec", new() { ["specId"] = specId });
        }
    }
}

/// <summary>
/// Calls on the host project's documentation, which the portal tests share: a project has one
/// documentation, and a published version stays until the next one is published.
/// </summary>
public sealed class HostDocs(ProgramHost host)
{
    public const string PageTitle = "Getting Started";

    public async Task<JsonElement> Ok(string tool, Dictionary<string, object?>? args = null)
    {
        var (json, isError) = await host.Call(tool, args);
        Assert.False(isError, $"{tool}: {json}\n{host.Log}");
        return json;
    }

    public async Task<string> Error(string tool, Dictionary<string, object?>? args = null)
    {
        var (json, isError) = await host.Call(tool, args);
        Assert.True(isError, $"{tool}: {json}");
        return json.ToString();
    }

    public async Task<string> DocumentationId()
    {
        var docs = (await Ok("list_documentations")).GetProperty("documentations");
        if (docs.GetArrayLength() > 0) return docs[0].GetProperty("id").GetString()!;
        return (await Ok("create_documentation")).GetProperty("id").GetString()!;
    }

    /// <summary>The documentation's published version, made (one page, straight from Review) when it has none.</summary>
    public async Task<(string DocId, string VersionId)> Published()
    {
        var docId = await DocumentationId();
        var versions = (await Ok("list_documentations")).GetProperty("documentations")[0].GetProperty("versions").EnumerateArray();
        var published = versions.FirstOrDefault(v => v.GetProperty("status").ToString().Equals("published", StringComparison.OrdinalIgnoreCase));
        if (published.ValueKind == JsonValueKind.Object) return (docId, published.GetProperty("id").GetString()!);

        var version = new Dictionary<string, object?> { ["documentationId"] = docId };
        version["versionId"] = (await Ok("manage_doc_version", new(version) { ["action"] = "create" })).GetProperty("id").GetString()!;
        await Ok("create_doc_page", new(version) { ["title"] = PageTitle, ["content"] = "Send a bearer token with every request." });
        await Ok("manage_doc_version", new(version) { ["action"] = "set_status", ["status"] = "review" });
        await Ok("publish_doc_version", version);
        return (docId, (string)version["versionId"]!);
    }

    /// <summary>The public Id of the published version's page titled <see cref="PageTitle"/> (or its first page).</summary>
    public async Task<(string PageId, string Slug)> PublishedPage(string docId, string versionId)
    {
        var items = (await Ok("get_doc_tree", new() { ["documentationId"] = docId, ["versionId"] = versionId })).GetProperty("items").EnumerateArray()
            .Where(n => n.TryGetProperty("page", out _)).Select(n => n.GetProperty("page")).ToList();
        var page = items.FirstOrDefault(p => p.GetProperty("title").GetString() == PageTitle);
        if (page.ValueKind != JsonValueKind.Object) page = items[0];
        return (page.GetProperty("id").GetString()!, page.GetProperty("slug").GetString()!);
    }
}
