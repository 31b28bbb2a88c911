using System.Diagnostics;
using System.Text.Json;
using Microsoft.Extensions.AI;
using Microsoft.EntityFrameworkCore;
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
/// own <see cref="QualetroException"/>s (not found, forbidden, validation, conflict), the
/// <see cref="ArgumentException"/>s of the project's own guards (e.g. "Project name is required.")
/// and of a missing required argument, and a stale row version, answered as
/// <see cref="ConcurrencyConflictException"/>. Any other exception is left to the MCP SDK, which
/// does not pass its message on.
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
        catch (ArgumentException ex) when (IsOwn(ex))
        {
            return ErrorResult(new McpToolError(ex.Message));
        }
        catch (DbUpdateConcurrencyException)
        {
            var conflict = StaleRowVersion();
            return ErrorResult(new McpToolError(conflict.Message, conflict.Code));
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
        catch (Exception ex) when (ex is McpContextException or QualetroException || ex is ArgumentException a && IsOwn(a))
        {
            throw new McpException(ex.Message, ex);
        }
        catch (DbUpdateConcurrencyException ex)
        {
            throw new McpException(StaleRowVersion().Message, ex);
        }
    };

    /// <summary>
    /// An argument refused by the project's own code (the first frame of its stack outside the
    /// runtime is in a Qualetro assembly, so a guard that calls the runtime's ThrowIf helpers
    /// counts), or by the SDK while it binds the call's arguments (a missing required argument);
    /// not one a library raises on its own.
    /// </summary>
    private static bool IsOwn(ArgumentException ex)
    {
        var assembly = new StackTrace(ex).GetFrames().Select(frame => frame.GetMethod()?.DeclaringType?.Assembly)
            .FirstOrDefault(a => a is not null && a.GetName().Name?.StartsWith("System", StringComparison.Ordinal) != true);
        return assembly?.GetName().Name?.StartsWith("Qualetro", StringComparison.OrdinalIgnoreCase) == true
            || assembly == typeof(AIFunctionFactory).Assembly && ex.ParamName == "arguments";
    }

    private static ConcurrencyConflictException StaleRowVersion() =>
        new("It was changed since you read it: read it again and retry with its current rowVersion.");

    private static CallToolResult ErrorResult(McpToolError error) => new()
    {
        IsError = true,
        Content = [new TextContentBlock { Text = JsonSerializer.Serialize(error, McpToolHelper.JsonOptions) }],
    };
}
