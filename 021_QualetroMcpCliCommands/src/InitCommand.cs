/*
 * Runs an interactive console wizard, with flags that skip prompts, which collects an API key and
 * chooses Remote or Direct connection mode and a target IDE. It then builds an MCP JSON config
 * entry named "qualetro-mcp" and writes it to a config file. Create only declares the options and
 * binds them to RunInitAsync, which does all the work in a fixed order: validate region, key,
 * connection mode, IDE, generate config, write file, then print shell export lines. Invalid or
 * missing required input ends the process with exit code 2.
 */
using System.CommandLine;
using System.Text.Json.Nodes;
using Qualetro.Mcp.Cli.Services;

namespace Qualetro.Mcp.Cli.Commands;

/// <summary>
/// Interactive setup wizard that configures MCP for Claude Code, Cursor or VS Code.
/// Guides the developer through API key entry, connection mode selection, and IDE integration.
/// </summary>
public static class InitCommand
{
    /// <summary>
    /// Builds the init command definition.
    /// </summary>
    /// <returns>The configured command instance.</returns>
    public static Command Create()
    {
        var command = new Command("init", "Interactive setup wizard — configure API key, connection, and IDE integration");

        var apiKeyOption = new Option<string?>("--api-key", "Qualetro API key (skips interactive prompt)");
        var urlOption = new Option<string?>("--url", "Qualetro MCP host for Remote Mode (e.g. https://mcp.qualetro.example)");
        var regionOption = new Option<string?>("--region", "Home region of your API key: eu or us (Remote Mode only, skips interactive prompt)");
        var connectionStringOption = new Option<string?>("--connection-string", "Database connection string for Direct Mode");
        var targetOption = new Option<string?>("--target", "Target IDE: claude-code, cursor, vscode (default: auto-detect)");
        var outputOption = new Option<string?>("--output", "Custom output path for the mcp.json config file");

        command.AddOption(apiKeyOption);
        command.AddOption(urlOption);
        command.AddOption(regionOption);
        command.AddOption(connectionStringOption);
        command.AddOption(targetOption);
        command.AddOption(outputOption);

        // Values are bound by position, so the option list after the lambda must stay in the same
        // order as the lambda's parameters.
        command.SetHandler(async (apiKey, url, region, connectionString, target, output) =>
        {
            await RunInitAsync(apiKey, url, region, connectionString, target, output);
        }, apiKeyOption, urlOption, regionOption, connectionStringOption, targetOption, outputOption);

        return command;
    }

    private static async Task RunInitAsync(
        string? apiKey,
        string? url,
        string? region,
        string? connectionString,
        string? target,
        string? outputPath)
    {
        // Every prompt and message goes to standard error, while answers are read from standard
        // input.
        var output = Console.Error;

        // Normalizes the flag, so " EU " becomes "eu"; an empty or whitespace-only value passes
        // the check below and counts as not provided.
        region = region?.Trim().ToLowerInvariant();
        if (!string.IsNullOrEmpty(region) && region is not ("eu" or "us"))
        {
            output.WriteLine($"  Error: Invalid --region '{region}'. Valid values: eu, us.");
            // Environment.Exit ends the process here, so the following return is never reached at
            // run time.
            Environment.Exit(2);
            return;
        }

        output.WriteLine();
        output.WriteLine("  Qualetro MCP Server Setup");
        output.WriteLine("  ==========================");
        output.WriteLine();

        // Step 1: API key
        if (string.IsNullOrEmpty(apiKey))
        {
            output.Write("  Enter your Qualetro API key (from Settings > API Keys): ");
            // ReadLine returns null at end of input, which the null-conditional turns into a null
            // key and the error below.
            apiKey = Console.ReadLine()?.Trim();
            if (string.IsNullOrEmpty(apiKey))
            {
                output.WriteLine("  Error: API key is required.");
                Environment.Exit(2);
                return;
            }
        }

        // Echoes at most the first 12 characters; a 20-character key shows 12 plus "...", while a
        // 5-character key is shown whole.
        output.WriteLine($"  API Key: {apiKey[..Math.Min(12, apiKey.Length)]}...");
        output.WriteLine();

        // Step 2: Connection mode
        var isRemote = !string.IsNullOrEmpty(url);
        var isDirect = !string.IsNullOrEmpty(connectionString);

        // Prompts only when neither flag was given; if both are given, Remote wins when the config
        // is generated.
        if (!isRemote && !isDirect)
        {
            output.WriteLine("  Select connection mode:");
            output.WriteLine("    [1] Remote Mode (recommended) — connect via Qualetro API URL");
            output.WriteLine("    [2] Direct Mode — connect directly to the database");
            output.Write("  Choice (1/2): ");
            var modeChoice = Console.ReadLine()?.Trim();

            // Any answer other than "2", including an empty line, selects Remote Mode.
            if (modeChoice == "2")
            {
                output.Write("  Enter the database connection string: ");
                // Direct Mode is set even if this reads an empty or null string.
                connectionString = Console.ReadLine()?.Trim();
                isDirect = true;
            }
            else
            {
                output.Write("  Enter the Qualetro MCP host [https://mcp.qualetro.example]: ");
                var urlInput = Console.ReadLine()?.Trim();
                url = string.IsNullOrEmpty(urlInput) ? "https://mcp.qualetro.example" : urlInput;
                isRemote = true;

                // Ask for region only if not explicitly provided by flag
                if (string.IsNullOrEmpty(region))
                {
                    output.Write("  Where is your Qualetro account hosted? [1] EU (default) / [2] US: ");
                    var regionInput = Console.ReadLine()?.Trim();
                    // Any answer other than "2" means EU.
                    region = regionInput == "2" ? "us" : "eu";
                }
            }

            output.WriteLine();
        }

        // Step 3: Target IDE
        var configService = new McpConfigService();
        // A --target value is used as given without checking it against the three known names; the
        // menu appears only when auto-detection also returns null.
        var targetIde = target ?? configService.DetectIde();

        if (targetIde is null)
        {
            output.WriteLine("  Select target IDE:");
            output.WriteLine("    [1] Claude Code (~/.claude/mcp.json)");
            output.WriteLine("    [2] Cursor (.cursor/mcp.json)");
            output.WriteLine("    [3] VS Code (.vscode/mcp.json)");
            output.Write("  Choice (1/2/3): ");
            var ideChoice = Console.ReadLine()?.Trim();

            // An empty or unrecognized answer falls back to Claude Code.
            targetIde = ideChoice switch
            {
                "2" => "cursor",
                "3" => "vscode",
                _ => "claude-code"
            };
        }

        output.WriteLine($"  Target IDE: {targetIde}");

        // Step 4: Generate config
        var generator = new McpConfigGenerator();
        // Remote takes precedence, so when both --url and --connection-string are supplied a
        // remote config is written.
        JsonObject mcpConfig = isRemote
            ? generator.GenerateRemoteConfig("qualetro-mcp", url, region)
            : generator.GenerateDirectConfig("qualetro-mcp", connectionString);

        // Step 5: Write config file
        var filePath = outputPath ?? configService.GetDefaultConfigPath(targetIde);
        // An --output path is used as given; otherwise the path comes from the IDE name, and null
        // for an unknown name stops here.
        if (filePath is null)
        {
            output.WriteLine("  Error: Could not determine config file path. Use --output to specify.");
            Environment.Exit(2);
            return;
        }

        configService.MergeAndWrite(filePath, mcpConfig);

        output.WriteLine();
        output.WriteLine($"  Config written to: {filePath}");
        output.WriteLine();
        output.WriteLine("  Add these to your shell profile (~/.zshrc or ~/.bashrc):");
        output.WriteLine();
        // Prints the full, unmasked API key, unlike the shortened echo earlier.
        output.WriteLine($"    export QUALETRO_API_KEY=\"{apiKey}\"");

        // Keyed on isDirect rather than the generated mode, so this line also prints when both
        // flags were given.
        if (isDirect)
        {
            output.WriteLine($"    export ConnectionStrings__DefaultConnection=\"{connectionString}\"");
        }

        output.WriteLine();
        output.WriteLine("  Then restart your terminal or run: source ~/.zshrc");
        output.WriteLine();
        output.WriteLine("  Setup complete! Your AI agent can now use Qualetro via MCP.");
        output.WriteLine();

        await Task.CompletedTask; // Async signature required by System.CommandLine SetHandler
    }
}
