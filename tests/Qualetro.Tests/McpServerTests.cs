using Xunit;
using static Qualetro.Tests.McpServerFixture;

namespace Qualetro.Tests;

/// <summary>
/// The server as an IDE runs it: a database seeded by qualetro-seed, then the MCP client of the
/// ModelContextProtocol package starting <c>dotnet qualetro-mcp.dll</c> over stdio.
/// </summary>
public class McpServerTests
{
    [Fact]
    public async Task Seeded_user_lists_tools_organizations_and_projects()
    {
        var db = NewDatabase();
        var key = Seed(db);
        var stderr = new List<string>();
        await using var client = await StartServer(db, key, stderr);

        var tools = await client.ListToolsAsync();
        Assert.Contains(tools, t => t.Name == "set_context");
        Assert.Contains(tools, t => t.Name == "list_projects");

        var (orgs, orgsError) = await Call(client, "list_organizations");
        Assert.False(orgsError, orgs.ToString());
        var org = Assert.Single(orgs.GetProperty("organizations").EnumerateArray());
        Assert.Equal("owner", org.GetProperty("role").GetString());

        // A tool that needs the organization context, before set_context: the tool's own message.
        var (early, earlyError) = await Call(client, "list_projects");
        Assert.True(earlyError);
        Assert.Contains("set_context", early.GetProperty("error").GetString());

        var orgId = org.GetProperty("id").GetString();
        var (context, contextError) = await Call(client, "set_context", new() { ["organizationId"] = orgId });
        Assert.False(contextError, context.ToString());
        Assert.Equal("ok", context.GetProperty("status").GetString());

        var (projects, projectsError) = await Call(client, "list_projects");
        Assert.False(projectsError, projects.ToString());
        Assert.Equal(0, projects.GetProperty("count").GetInt32());
    }

    [Fact]
    public async Task Start_with_a_wrong_key_is_refused()
    {
        var db = NewDatabase();
        Seed(db);
        var stderr = new List<string>();
        await Assert.ThrowsAnyAsync<Exception>(() => StartServer(db, "rb_live_not-a-key", stderr));
        lock (stderr) Assert.Contains(stderr, l => l.Contains("QUALETRO_API_KEY was refused"));
    }
}
