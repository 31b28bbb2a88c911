using System.CommandLine;
using Qualetro.Mcp.Cli.Commands;

namespace Qualetro.Mcp.Cli;

/// <summary>
/// Entry point of <c>qualetro-mcp</c>: the <c>init</c> and <c>version</c> commands.
/// </summary>
public static class Program
{
    public static Task<int> Main(string[] args) => BuildRootCommand().InvokeAsync(args);

    /// <summary>
    /// The root command with its subcommands. The root itself has no handler yet, so
    /// <c>qualetro-mcp</c> alone prints the help; the server (Direct Mode over stdio) becomes
    /// its handler.
    /// </summary>
    public static RootCommand BuildRootCommand()
    {
        var root = new RootCommand("Qualetro MCP server");
        root.AddCommand(InitCommand.Create());
        root.AddCommand(VersionCommand.Create());
        return root;
    }
}
