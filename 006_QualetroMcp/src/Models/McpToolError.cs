namespace Qualetro.Mcp.Models;

/// <summary>
/// The JSON body of a failed tool call: the message meant for the assistant, the error code of a
/// project exception (e.g. ORGANIZATION_NOT_FOUND) and, for validation failures, the messages per
/// field.
/// </summary>
public sealed record McpToolError(string Error, string? Code = null, IDictionary<string, string[]>? Errors = null);
