using Microsoft.Extensions.DependencyInjection;
using ModelContextProtocol.Protocol;
using Qualetro.Mcp.Metrics;

namespace Qualetro.Mcp.Infrastructure;

/// <summary>
/// Wires this library's session plumbing into an MCP server: the session store and its idle
/// cleanup, the tools/list visibility filter, usage metering and the error filters of tools,
/// prompts and resources.
/// </summary>
public static class McpServerBuilderExtensions
{
    public static IMcpServerBuilder WithQualetroSessions(this IMcpServerBuilder builder)
    {
        builder.Services.AddSingleton<McpSessionStore>();
        builder.Services.AddHostedService<McpSessionCleanupService>();
        return builder.WithRequestFilters(filters => filters
            .AddListToolsFilter(McpToolVisibilityFilter.ListToolsFilter)
            .AddCallToolFilter(McpToolCallMetrics.CallToolFilter)
            .AddCallToolFilter(McpToolErrorFilter.CallToolFilter)
            .AddGetPromptFilter(McpToolErrorFilter.RequestFilter<GetPromptRequestParams, GetPromptResult>())
            .AddReadResourceFilter(McpToolErrorFilter.RequestFilter<ReadResourceRequestParams, ReadResourceResult>()));
    }
}
