using System.CommandLine;
using Qualetro.Mcp.Cli.Commands;

namespace Qualetro.Mcp.Cli;

/// <summary>
/// Entry point of <c>qualetro-mcp</c>: the MCP server (no command), <c>init</c> and <c>version</c>.
/// </summary>
public static class Program
{
    public static Task<int> Main(string[] args) => BuildRootCommand().InvokeAsync(args);

    /// <summary>
    /// The root command with its subcommands. The root itself runs the server (Direct Mode over
    /// stdio).
    /// </summary>
    public static RootCommand BuildRootCommand()
    {
        var root = new RootCommand("Qualetro MCP server");
        root.AddCommand(InitCommand.Create());
        root.AddCommand(VersionCommand.Create());
        root.SetHandler(async context =>
            context.ExitCode = await ServerCommand.RunAsync(context.GetCancellationToken()));
        return root;
    }
}
