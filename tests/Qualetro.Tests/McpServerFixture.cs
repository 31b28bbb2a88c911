using System.Diagnostics;
using System.Text.Json;
using ModelContextProtocol.Client;
using ModelContextProtocol.Protocol;
using Xunit;

namespace Qualetro.Tests;

/// <summary>
/// ONE server for the tool tests, as an IDE runs it: a database seeded by qualetro-seed, the MCP
/// client starting <c>dotnet qualetro-mcp.dll</c> over stdio, set_context on the seeded
/// organization, and one project made by create_project and selected as the context's project.
/// The tests of the collection share its session, one at a time: a test that moves the context
/// elsewhere sets it back (<see cref="SetContext"/>).
/// </summary>
public sealed class McpServerFixture : IAsyncLifetime
{
    public const string Collection = "mcp-server";

    private static readonly string Dotnet = Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet";

    public McpClient Client { get; private set; } = null!;
    public List<string> Stderr { get; } = [];
    public string OrganizationId { get; private set; } = "";
    public string ProjectId { get; private set; } = "";

    public async Task InitializeAsync()
    {
        var db = NewDatabase();
        Client = await StartServer(db, Seed(db), Stderr);
        var (orgs, _) = await Call("list_organizations");
        OrganizationId = orgs.GetProperty("organizations")[0].GetProperty("id").GetString()!;
        await SetContext(null);
        var (project, isError) = await Call("create_project", new() { ["name"] = "Fixture Project" });
        Assert.False(isError, project.ToString());
        ProjectId = project.GetProperty("id").GetString()!;
        await SetContext(ProjectId);
    }

    public async Task DisposeAsync() => await Client.DisposeAsync();

    /// <summary>set_context on the seeded organization and the given project (else the fixture's, once made).</summary>
    public async Task SetContext(string? projectId)
    {
        var args = new Dictionary<string, object?> { ["organizationId"] = OrganizationId };
        if ((projectId ?? ProjectId) != "") args["projectId"] = projectId ?? ProjectId;
        var (json, isError) = await Call("set_context", args);
        Assert.False(isError, json.ToString());
    }

    public Task<(JsonElement Json, bool IsError)> Call(string tool, Dictionary<string, object?>? args = null) =>
        Call(Client, tool, args);

    public static string NewDatabase() =>
        "Data Source=" + Path.Combine(Path.GetTempPath(), "qualetro-tests", Guid.NewGuid().ToString("N"), "qualetro.db");

    /// <summary>Runs the seeding step; returns the API key it prints.</summary>
    public static string Seed(string connectionString)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(connectionString["Data Source=".Length..])!);
        var psi = new ProcessStartInfo(Dotnet) { RedirectStandardOutput = true, RedirectStandardError = true };
        psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "qualetro-seed.dll"));
        psi.Environment["ConnectionStrings__DefaultConnection"] = connectionString;
        using var p = Process.Start(psi)!;
        var stdout = p.StandardOutput.ReadToEndAsync();
        var stderr = p.StandardError.ReadToEndAsync();
        Assert.True(p.WaitForExit(120_000), "qualetro-seed did not exit");
        Assert.True(p.ExitCode == 0, stderr.Result);
        return stdout.Result.Trim();
    }

    public static Task<McpClient> StartServer(string connectionString, string apiKey, List<string> stderr) =>
        McpClient.CreateAsync(new StdioClientTransport(new StdioClientTransportOptions
        {
            Command = Dotnet,
            Arguments = [Path.Combine(AppContext.BaseDirectory, "qualetro-mcp.dll")],
            EnvironmentVariables = new Dictionary<string, string?>
            {
                ["ConnectionStrings__DefaultConnection"] = connectionString,
                ["QUALETRO_API_KEY"] = apiKey,
            },
            StandardErrorLines = line => { lock (stderr) stderr.Add(line); },
        }));

    /// <summary>Calls a tool; returns its one text content parsed as JSON, and whether it is an error.</summary>
    public static async Task<(JsonElement Json, bool IsError)> Call(McpClient client, string tool, Dictionary<string, object?>? args = null)
    {
        var result = await client.CallToolAsync(tool, args ?? []);
        var text = Assert.IsType<TextContentBlock>(Assert.Single(result.Content)).Text;
        return (JsonDocument.Parse(text).RootElement, result.IsError == true);
    }
}

[CollectionDefinition(McpServerFixture.Collection)]
public class McpServerCollection : ICollectionFixture<McpServerFixture>;
