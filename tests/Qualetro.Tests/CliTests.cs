using System.Diagnostics;
using System.Text.Json.Nodes;
using Xunit;

namespace Qualetro.Tests;

/// <summary>Runs the built qualetro-mcp as a process, as a user would.</summary>
public class CliTests
{
    /// <summary>
    /// Runs the built CLI as a child process and returns its exit code with stderr and stdout
    /// joined, so tests can look for a message on either stream.
    /// </summary>
    private static (int ExitCode, string Stderr) Run(params string[] args)
    {
        var dll = Path.Combine(AppContext.BaseDirectory, "qualetro-mcp.dll");
        // Uses the host named by DOTNET_HOST_PATH when it is set, and otherwise whatever dotnet is
        // found on PATH.
        var psi = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        // ArgumentList passes each argument as it is, so a value with spaces such as "Data
        // Source=q.db" stays one argument.
        psi.ArgumentList.Add(dll);
        foreach (var a in args) psi.ArgumentList.Add(a);

        using var p = Process.Start(psi)!;
        // Closing stdin at once means a child that reads input sees end of input instead of
        // waiting on the test.
        p.StandardInput.Close();
        // Both streams are read before the wait. If a pipe buffer filled while nothing read it,
        // the child would block and never exit.
        var stdout = p.StandardOutput.ReadToEndAsync();
        var stderr = p.StandardError.ReadToEndAsync();
        // A hung child fails the test after 60 seconds instead of stalling the run.
        Assert.True(p.WaitForExit(60_000), "qualetro-mcp did not exit");
        return (p.ExitCode, stderr.Result + stdout.Result);
    }

    /// <summary>
    /// Each call gives a fresh GUID directory that is not created here. Tests that pass it straight
    /// to init rely on init creating the parent directory.
    /// </summary>
    private static string TempConfig() =>
        Path.Combine(Path.GetTempPath(), "qualetro-tests", Guid.NewGuid().ToString("N"), "mcp.json");

    private static JsonObject ReadConfig(string path) => JsonNode.Parse(File.ReadAllText(path))!.AsObject();

    [Fact]
    public void Version_prints_version_and_runtime()
    {
        var (code, output) = Run("version");
        Assert.Equal(0, code);
        Assert.Contains("qualetro-mcp v", output);
        Assert.Contains("Runtime: .NET", output);
        Assert.Contains("OS: ", output);
        Assert.Contains("Arch: ", output);
    }

    [Fact]
    public void Init_remote_writes_new_config_with_url_and_region()
    {
        var path = TempConfig();
        var (code, _) = Run("init", "--api-key", "qk_test_123", "--url", "https://mcp.example.test",
            "--region", "US", "--target", "cursor", "--output", path);

        Assert.Equal(0, code);
        var server = ReadConfig(path)["mcpServers"]!["qualetro-mcp"]!;
        Assert.Equal("https://mcp.example.test", (string?)server["url"]);
        // The region is written lowercased, so "US" becomes "us".
        Assert.Equal("us", (string?)server["headers"]!["X-RB-Region"]);
        // The API key never lands in the file; the header refers to the QUALETRO_API_KEY
        // environment variable instead.
        Assert.Equal("Bearer ${QUALETRO_API_KEY}", (string?)server["headers"]!["Authorization"]);
    }

    [Fact]
    public void Init_direct_merges_into_existing_config_and_keeps_other_servers()
    {
        var path = TempConfig();
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The existing file holds another server and a top-level key, so the test can show a merge
        // keeps both.
        File.WriteAllText(path, """{ "mcpServers": { "other": { "command": "other-server" } }, "theme": "dark" }""");

        var (code, output) = Run("init", "--api-key", "qk_test_123", "--connection-string", "Data Source=q.db",
            "--target", "claude-code", "--output", path);

        Assert.Equal(0, code);
        // Direct mode also prints a shell export line for the connection string.
        Assert.Contains("export ConnectionStrings__DefaultConnection=\"Data Source=q.db\"", output);
        var config = ReadConfig(path);
        Assert.Equal("other-server", (string?)config["mcpServers"]!["other"]!["command"]);
        Assert.Equal("dark", (string?)config["theme"]);
        var server = config["mcpServers"]!["qualetro-mcp"]!;
        Assert.Equal("qualetro-mcp", (string?)server["command"]);
        Assert.Equal("Data Source=q.db", (string?)server["env"]!["ConnectionStrings__DefaultConnection"]);
        Assert.Equal("${QUALETRO_API_KEY}", (string?)server["env"]!["QUALETRO_API_KEY"]);
    }

    [Fact]
    public void Init_remote_merges_and_direct_writes_new()
    {
        var remotePath = TempConfig();
        Directory.CreateDirectory(Path.GetDirectoryName(remotePath)!);
        File.WriteAllText(remotePath, """{ "mcpServers": { "other": { "url": "https://other.test" } } }""");
        Assert.Equal(0, Run("init", "--api-key", "k", "--url", "https://mcp.example.test",
            "--target", "vscode", "--output", remotePath).ExitCode);
        var servers = ReadConfig(remotePath)["mcpServers"]!;
        Assert.Equal("https://other.test", (string?)servers["other"]!["url"]);
        Assert.Equal("https://mcp.example.test", (string?)servers["qualetro-mcp"]!["url"]);

        var directPath = TempConfig();
        // This path's directory does not exist yet, so this is the write-new case.
        Assert.Equal(0, Run("init", "--api-key", "k", "--connection-string", "Server=db;Database=q",
            "--target", "cursor", "--output", directPath).ExitCode);
        Assert.Equal("Server=db;Database=q",
            (string?)ReadConfig(directPath)["mcpServers"]!["qualetro-mcp"]!["env"]!["ConnectionStrings__DefaultConnection"]);
    }

    [Fact]
    public void Init_refuses_bad_region_with_exit_code_2()
    {
        var path = TempConfig();
        var (code, output) = Run("init", "--api-key", "k", "--url", "https://mcp.example.test",
            "--region", "mars", "--output", path);

        // An invalid region gives exit code 2 and writes no file, so validation happens before
        // anything is written.
        Assert.Equal(2, code);
        Assert.Contains("Invalid --region 'mars'", output);
        Assert.False(File.Exists(path));
    }
}
