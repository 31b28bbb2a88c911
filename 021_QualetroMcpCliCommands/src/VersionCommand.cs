/*
 * Defines a "version" command that prints the program version along with the .NET runtime, OS
 * description and OS architecture to standard error.
 */
using System.CommandLine;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Qualetro.Mcp.Cli.Commands;

/// <summary>
/// Displays version and runtime information.
/// </summary>
public static class VersionCommand
{
    /// <summary>
    /// Builds the version command definition.
    /// </summary>
    /// <returns>The configured command instance.</returns>
    public static Command Create()
    {
        var command = new Command("version", "Display version and runtime information");

        command.SetHandler(() =>
        {
            // Prefers the informational version, falls back to the assembly version number, and
            // prints "unknown" only if both are missing.
            var version = Assembly.GetExecutingAssembly()
                .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
                ?? Assembly.GetExecutingAssembly().GetName().Version?.ToString()
                ?? "unknown";

            // Output goes to standard error, not standard output.
            Console.Error.WriteLine($"qualetro-mcp v{version}");
            Console.Error.WriteLine($"Runtime: {RuntimeInformation.FrameworkDescription}");
            Console.Error.WriteLine($"OS: {RuntimeInformation.OSDescription}");
            Console.Error.WriteLine($"Arch: {RuntimeInformation.OSArchitecture}");
        });

        return command;
    }
}
