/*
 * Holds the outcome of rendering a fixture: factory methods build either a success carrying the
 * JSON or a failure carrying an error code and message.
 */
namespace Qualetro.Modules.Testing.Contracts.Dtos;

public sealed record FixtureRenderResult(bool Found, string? Json, string? ErrorCode, string? ErrorMessage)
{
    public static FixtureRenderResult Success(string json) => new(true, json, null, null);
    public static FixtureRenderResult NotFound(string fixtureName) => new(false, null, "FIXTURE_NOT_FOUND",
        $"Fixture '{fixtureName}' was not found in this project.");
    /// <summary>
    /// A null pipe shows up as an empty pipe chain in the message.
    /// </summary>
    public static FixtureRenderResult PathNotFound(string fixtureName, string? pipe) => new(false, null, "PATH_NOT_FOUND",
        $"Fixture '{fixtureName}' was found but the pipe chain '{pipe ?? string.Empty}' resolved to null.");
    public static FixtureRenderResult PipeFailed(string? message) => new(false, null, "PIPE_FAILED", message);
}
