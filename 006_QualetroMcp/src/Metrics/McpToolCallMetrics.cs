using System.Diagnostics;
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;

namespace Qualetro.Mcp.Metrics;

/// <summary>
/// Per-session usage metering: a tools/call filter that times every tool invocation and records
/// it on the calling session (<see cref="McpSessionContext.RecordToolCall"/>), which
/// get_session_usage reports. A call counts as an error whether it threw or returned an error
/// result, so its place beside the error filter does not matter.
/// </summary>
public static class McpToolCallMetrics
{
    public static McpRequestFilter<CallToolRequestParams, CallToolResult> CallToolFilter { get; } = next => async (request, cancellationToken) =>
    {
        var toolName = request.Params?.Name ?? "unknown";
        var stopwatch = Stopwatch.StartNew();
        CallToolResult? result = null;
        try
        {
            result = await next(request, cancellationToken);
            return result;
        }
        finally
        {
            stopwatch.Stop();
            var sessionStore = request.Services?.GetService<McpSessionStore>();
            // A call that threw has no result: it counts as an error with no response bytes.
            sessionStore?.GetOrCreate(request.Server.SessionId ?? "default").RecordToolCall(
                toolName,
                stopwatch.ElapsedMilliseconds,
                result is null ? 0 : ResponseBytes(result),
                isError: result is null || result.IsError == true);
        }
    };

    /// <summary>UTF-8 size of the text the tool returned.</summary>
    private static long ResponseBytes(CallToolResult result) =>
        result.Content.OfType<TextContentBlock>().Sum(c => (long)Encoding.UTF8.GetByteCount(c.Text ?? string.Empty));
}
