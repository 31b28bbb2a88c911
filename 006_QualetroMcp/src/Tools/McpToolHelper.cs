using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;

namespace Qualetro.Mcp.Tools;

/// <summary>
/// Shared plumbing of the MCP tools, prompts and resources: the session lookup, id and argument
/// parsing, and the JSON options every reply is serialized with. Argument errors are raised as
/// <see cref="McpContextException"/>, whose message goes back to the assistant as is.
/// </summary>
public static class McpToolHelper
{
    /// <summary>
    /// The options every tool serializes (and deserializes JSON arguments) with: web defaults
    /// (camelCase names, case-insensitive reading) and enums written as camelCase names.
    /// </summary>
    public static JsonSerializerOptions JsonOptions { get; } = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
    };

    /// <summary>
    /// The context of the calling MCP session, created on first use. Calls without a transport
    /// session id share the "default" entry, as in set_context. Each lookup marks the session as
    /// used, so idle cleanup only removes sessions nobody calls.
    /// </summary>
    public static McpSessionContext GetSession(McpServer server, McpSessionStore sessionStore)
    {
        var session = sessionStore.GetOrCreate(server.SessionId ?? "default");
        session.LastAccessedAt = DateTime.UtcNow;
        return session;
    }

    /// <summary>Parses a public id (GUID); a missing or malformed value names the parameter.</summary>
    public static Guid ParseGuid(string? value, string paramName)
    {
        if (string.IsNullOrWhiteSpace(value))
            throw new McpContextException($"{paramName} is required and must be a GUID.");
        if (!Guid.TryParse(value.Trim(), out var guid))
            throw new McpContextException($"Invalid {paramName} '{value}': expected a GUID, e.g. '3fa85f64-5717-4562-b3fc-2c963f66afa6'.");
        return guid;
    }

    /// <summary>
    /// Parses a comma-separated list of GUIDs. Blank entries are dropped, duplicates kept, and one
    /// malformed entry fails the whole list; an empty list is rejected.
    /// </summary>
    public static List<Guid> ParseGuidList(string? value, string paramName)
    {
        var parts = (value ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (parts.Length == 0)
            throw new McpContextException($"{paramName} must contain at least one ID.");
        return parts.Select(p => ParseGuid(p, paramName)).ToList();
    }

    /// <summary>A GUID argument that the given action needs; missing or blank names the action.</summary>
    public static Guid RequiredGuid(string? value, string paramName, string action) =>
        !string.IsNullOrWhiteSpace(value)
            ? ParseGuid(value, paramName)
            : throw new McpContextException($"{paramName} is required for action '{action}'.");

    /// <summary>A text argument that the given action needs. The value is returned untrimmed.</summary>
    public static string RequiredText(string? value, string paramName, string action) =>
        !string.IsNullOrWhiteSpace(value)
            ? value
            : throw new McpContextException($"{paramName} is required for action '{action}'.");

    /// <summary>
    /// The project a tool works on: the given public id, or else the session's active project
    /// (which must then be set).
    /// </summary>
    public static Guid ResolveProjectId(McpSessionContext session, string? projectId)
    {
        if (projectId is not null)
            return ParseGuid(projectId, nameof(projectId));
        session.RequireProjectContext();
        return session.ProjectPublicId!.Value;
    }

    /// <summary>
    /// Marks resource contents as a point-in-time read: <c>_meta</c> carries the time it was read,
    /// so clients know when a cached copy was taken and can read the resource again.
    /// </summary>
    public static T WithCacheMeta<T>(this T contents) where T : ResourceContents
    {
        contents.Meta ??= new JsonObject();
        contents.Meta["qualetro/readAt"] = DateTime.UtcNow.ToString("O");
        return contents;
    }
}
