using System.Text.Json;
using Xunit;

namespace Qualetro.Tests;

/// <summary>Steps the testing tool tests take on the shared in-process host.</summary>
internal static class TestingHostSteps
{
    /// <summary>
    /// Fails the test when the tool reports an error, putting the tool name, its JSON and the
    /// host's log in the message so the cause shows in the test output.
    /// </summary>
    public static async Task<JsonElement> Ok(this ProgramHost host, string tool, Dictionary<string, object?>? args = null)
    {
        var (json, isError) = await host.Call(tool, args);
        Assert.False(isError, tool + ": " + json + "\n" + host.Log);
        return json;
    }

    /// <summary>
    /// Fails the test when the tool succeeds. Returns the "error" property when the JSON has one,
    /// else the whole JSON text, so callers can match on either.
    /// </summary>
    public static async Task<string> Error(this ProgramHost host, string tool, Dictionary<string, object?> args)
    {
        var (json, isError) = await host.Call(tool, args);
        Assert.True(isError, tool + ": " + json);
        return json.TryGetProperty("error", out var error) ? error.ToString() : json.ToString();
    }

    /// <summary>
    /// Throws when the property is missing, and assumes its value is a string.
    /// </summary>
    public static string Id(this JsonElement json, string name = "id") => json.GetProperty(name).GetString()!;

    /// <summary>An environment whose base URL is the test's target.</summary>
    public static async Task<string> TargetEnvironment(this ProgramHost host) =>
        (await host.Ok("create_environment", new() { ["name"] = "Target " + Guid.NewGuid().ToString("N")[..8], ["type"] = "custom", ["baseUrl"] = TargetApi.Url })).Id();

    public static async Task<string> NewSuite(this ProgramHost host) =>
        (await host.Ok("create_test_suite", new() { ["name"] = "Suite " + Guid.NewGuid().ToString("N")[..8] })).Id();

    /// <summary>A case sending <paramref name="method"/> <paramref name="url"/> with optional headers and assertions (JSON arrays).</summary>
    public static async Task<string> NewCase(this ProgramHost host, string suiteId, string method, string url,
        string? headers = null, string? assertions = null, string? body = null, string? preRequestScript = null, string? postResponseScript = null) =>
        (await host.Ok("create_test_case_with_request", new()
        {
            ["testSuiteId"] = suiteId, ["name"] = method + " " + url, ["method"] = method, ["url"] = url, ["headers"] = headers,
            ["assertions"] = assertions, ["body"] = body, ["contentType"] = body is null ? null : "application/json",
            ["preRequestScript"] = preRequestScript, ["postResponseScript"] = postResponseScript,
        })).Id();

    /// <summary>
    /// A path is a prefix here, so "/users/ann" also takes in that path with a query string.
    /// </summary>
    public static TargetRequest[] Received(this ProgramHost host, string path)
    {
        // The list is copied while holding its lock, so callers get a snapshot instead of the live
        // list.
        lock (host.Target.Requests) return host.Target.Requests.Where(r => r.PathAndQuery.StartsWith(path)).ToArray();
    }
}
