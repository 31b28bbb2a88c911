using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Qualetro.Mcp.Cli.Hosting;
using Qualetro.Mcp.Infrastructure;

namespace Qualetro.Mcp.Cli.Commands;

/// <summary>
/// <c>qualetro-mcp</c> with no command: the MCP server in Direct Mode. It serves the tools, prompts
/// and resources of Qualetro.Mcp over stdio, with every module in process against
/// <c>ConnectionStrings__DefaultConnection</c>, as the caller whose API key is in
/// <c>QUALETRO_API_KEY</c>. Diagnostics go to stderr; stdout carries only the protocol.
/// </summary>
public static class ServerCommand
{
    public static async Task<int> RunAsync(CancellationToken cancellationToken)
    {
        var builder = QualetroComposition.CreateHostBuilder();
        AddQualetroMcpServer(builder.Services).WithStdioServerTransport();

        if (string.IsNullOrWhiteSpace(builder.Configuration.GetConnectionString("DefaultConnection")))
        {
            Console.Error.WriteLine("ConnectionStrings__DefaultConnection is not set: give the database to serve (e.g. \"Data Source=qualetro.db\").");
            return 1;
        }

        using var host = builder.Build();
        await QualetroComposition.EnsureSqliteDatabasesAsync(host.Services, builder.Configuration, cancellationToken);

        var (principal, error) = await DirectModeCaller.ResolveAsync(
            host.Services, builder.Configuration[DirectModeCaller.ApiKeyVariable], cancellationToken);
        if (principal is null)
        {
            Console.Error.WriteLine(error);
            return 1;
        }

        DirectModeCaller.SignIn(host.Services, principal);
        await host.RunAsync(cancellationToken);
        return 0;
    }

    /// <summary>The MCP server with the tools, prompts and resources of Qualetro.Mcp; the caller adds the transport.</summary>
    public static IMcpServerBuilder AddQualetroMcpServer(IServiceCollection services)
    {
        var mcpAssembly = typeof(McpSessionStore).Assembly;
        return services.AddMcpServer()
            .WithToolsFromAssembly(mcpAssembly)
            .WithPromptsFromAssembly(mcpAssembly)
            .WithResourcesFromAssembly(mcpAssembly)
            .WithQualetroSessions();
    }
}
