using System.Text.Json;
using System.Text.Json.Nodes;

namespace Qualetro.Mcp.Cli.Services;

/// <summary>
/// Finds the IDE's mcp.json and merges a generated server entry into it.
/// </summary>
public sealed class McpConfigService
{
    private static readonly JsonSerializerOptions WriteOptions = new() { WriteIndented = true };

    /// <summary>
    /// Guesses the IDE from the current folder (<c>.cursor</c>, <c>.vscode</c>) or the user's
    /// <c>~/.claude</c> folder; null when none is found, so the wizard asks.
    /// </summary>
    public string? DetectIde()
    {
        var cwd = Directory.GetCurrentDirectory();
        if (Directory.Exists(Path.Combine(cwd, ".cursor"))) return "cursor";
        if (Directory.Exists(Path.Combine(cwd, ".vscode"))) return "vscode";
        if (Directory.Exists(Path.Combine(UserHome(), ".claude"))) return "claude-code";
        return null;
    }

    /// <summary>
    /// The IDE's mcp.json: <c>~/.claude/mcp.json</c> for Claude Code, <c>.cursor/mcp.json</c> and
    /// <c>.vscode/mcp.json</c> in the current folder; null for an unknown IDE.
    /// </summary>
    public string? GetDefaultConfigPath(string targetIde) => targetIde switch
    {
        "claude-code" => Path.Combine(UserHome(), ".claude", "mcp.json"),
        "cursor" => Path.Combine(Directory.GetCurrentDirectory(), ".cursor", "mcp.json"),
        "vscode" => Path.Combine(Directory.GetCurrentDirectory(), ".vscode", "mcp.json"),
        _ => null
    };

    /// <summary>
    /// Writes <paramref name="config"/> to <paramref name="filePath"/>. An existing file is kept:
    /// its top-level objects (such as <c>mcpServers</c>) receive the new entries, replacing only
    /// entries of the same name, so other servers stay configured.
    /// </summary>
    public void MergeAndWrite(string filePath, JsonObject config)
    {
        JsonObject merged = new();
        if (File.Exists(filePath) && !string.IsNullOrWhiteSpace(File.ReadAllText(filePath)))
        {
            merged = JsonNode.Parse(File.ReadAllText(filePath)) as JsonObject
                ?? throw new InvalidOperationException($"{filePath} does not hold a JSON object.");
        }

        foreach (var (key, value) in config)
        {
            if (value is JsonObject entries && merged[key] is JsonObject existing)
            {
                foreach (var (name, entry) in entries)
                {
                    existing[name] = entry?.DeepClone();
                }
            }
            else
            {
                merged[key] = value?.DeepClone();
            }
        }

        var directory = Path.GetDirectoryName(Path.GetFullPath(filePath));
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        File.WriteAllText(filePath, merged.ToJsonString(WriteOptions) + Environment.NewLine);
    }

    private static string UserHome() => Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
}
