using System.Text.Json;
using Xunit;

namespace Qualetro.Tests;

/// <summary>
/// The service catalog (part 025) as the program joins it: publish_version, which needs
/// IServiceCatalogModule, through the MCP client.
/// </summary>
[Collection(McpServerFixture.Collection)]
public class ServiceCatalogToolsTests(McpServerFixture server)
{
    private async Task<JsonElement> Ok(string tool, Dictionary<string, object?> args)
    {
        var (json, isError) = await server.Call(tool, args);
        Assert.False(isError, $"{tool}: {json}");
        return json;
    }

    [Fact]
    public async Task Publish_version_publishes_a_spec_with_endpoints()
    {
        var specId = (await Ok("create_spec", new() { ["name"] = "Catalog " + Guid.NewGuid().ToString("N"), ["version"] = "1.0.0" }))
            .GetProperty("specId").GetString()!;
        try
        {
            var versionId = (await Ok("get_spec", new() { ["specId"] = specId })).GetProperty("versions")[0].GetProperty("id").GetString()!;
            await Ok("create_endpoint", new() { ["specId"] = specId, ["versionId"] = versionId, ["path"] = "/users", ["method"] = "get" });
            Assert.Equal("published", (await Ok("publish_version", new() { ["specId"] = specId, ["versionId"] = versionId })).GetProperty("status").GetString());
            var version = await Ok("get_version", new() { ["specId"] = specId, ["versionId"] = versionId });
            Assert.Equal("published", version.GetProperty("status").GetString());
            Assert.NotEqual(JsonValueKind.Null, version.GetProperty("publishedAt").ValueKind);
        }
        finally
        {
            await server.Call("delete_spec", new() { ["specId"] = specId });
        }
    }
}
