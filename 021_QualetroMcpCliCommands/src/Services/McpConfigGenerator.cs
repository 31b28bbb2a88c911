using System.Text.Json.Nodes;

namespace Qualetro.Mcp.Cli.Services;

/// <summary>
/// Builds the mcp.json document that registers the Qualetro MCP server with an IDE.
/// The API key is never written into the file: it is referenced as <c>${QUALETRO_API_KEY}</c>,
/// which the init wizard tells the user to export in the shell profile.
/// </summary>
public sealed class McpConfigGenerator
{
    /// <summary>Header that names the region serving a call (see Qualetro.Shared's RegionContextMiddleware).</summary>
    public const string RegionHeader = "X-RB-Region";

    private const string ApiKeyReference = "${QUALETRO_API_KEY}";

    /// <summary>
    /// Remote Mode: the IDE talks MCP over HTTP to the Qualetro host at <paramref name="url"/>,
    /// authenticated by the API key and, when given, sent to the key's home <paramref name="region"/>.
    /// </summary>
    public JsonObject GenerateRemoteConfig(string serverName, string? url, string? region)
    {
        var headers = new JsonObject { ["Authorization"] = $"Bearer {ApiKeyReference}" };
        if (!string.IsNullOrEmpty(region))
        {
            headers[RegionHeader] = region;
        }

        return Wrap(serverName, new JsonObject
        {
            ["type"] = "http",
            ["url"] = url,
            ["headers"] = headers
        });
    }

    /// <summary>
    /// Direct Mode: the IDE starts <c>qualetro-mcp</c> over stdio, which connects to the
    /// database itself through <c>ConnectionStrings__DefaultConnection</c>.
    /// </summary>
    public JsonObject GenerateDirectConfig(string serverName, string? connectionString) =>
        Wrap(serverName, new JsonObject
        {
            ["type"] = "stdio",
            ["command"] = "qualetro-mcp",
            ["args"] = new JsonArray(),
            ["env"] = new JsonObject
            {
                ["ConnectionStrings__DefaultConnection"] = connectionString ?? string.Empty,
                ["QUALETRO_API_KEY"] = ApiKeyReference
            }
        });

    private static JsonObject Wrap(string serverName, JsonObject server) =>
        new() { ["mcpServers"] = new JsonObject { [serverName] = server } };
}
