using System.Text.Json;
using ModelContextProtocol;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;
using Qualetro.Mcp.Models;
using Qualetro.Mcp.Tools;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Mcp.Infrastructure;

/// <summary>
/// Turns the errors a tool raises for the assistant into an error result that carries their
/// message: <see cref="McpContextException"/> (missing context, bad arguments) and the project's
/// own <see cref="QualetroException"/>s (not found, forbidden, validation, conflict). Any other
/// exception is left to the MCP SDK, which does not pass its message on.
/// </summary>
public static class McpToolErrorFilter
{
    public static McpRequestFilter<CallToolRequestParams, CallToolResult> CallToolFilter { get; } = next => async (request, cancellationToken) =>
    {
        try
        {
            return await next(request, cancellationToken);
        }
        catch (McpContextException ex)
        {
            return ErrorResult(new McpToolError(ex.Message));
        }
        catch (ValidationException ex)
        {
            return ErrorResult(new McpToolError(ex.Message, ex.Code, ex.Errors));
        }
        catch (QualetroException ex)
        {
            return ErrorResult(new McpToolError(ex.Message, ex.Code));
        }
    };

    /// <summary>
    /// For prompts and resources, which answer with a JSON-RPC error instead of a result: the same
    /// errors are rethrown as <see cref="McpException"/>, whose message the SDK passes on.
    /// </summary>
    public static McpRequestFilter<TParams, TResult> RequestFilter<TParams, TResult>() => next => async (request, cancellationToken) =>
    {
        try
        {
            return await next(request, cancellationToken);
        }
        catch (Exception ex) when (ex is McpContextException or QualetroException)
        {
            throw new McpException(ex.Message, ex);
        }
    };

    private static CallToolResult ErrorResult(McpToolError error) => new()
    {
        IsError = true,
        Content = [new TextContentBlock { Text = JsonSerializer.Serialize(error, McpToolHelper.JsonOptions) }],
    };
}
