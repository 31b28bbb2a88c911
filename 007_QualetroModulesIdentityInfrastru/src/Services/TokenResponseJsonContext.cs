using System.Text.Json;

namespace Qualetro.Modules.Identity.Infrastructure.Services;

/// <summary>
/// JSON serializer options for token endpoint response deserialization (snake_case property names).
/// </summary>
internal class TokenResponseJsonContext
{
    /// <summary>
    /// Each read builds a new options instance, so callers never share or mutate one options
    /// object; they also don't share its metadata cache.
    /// </summary>
    public static JsonSerializerOptions Options => new() { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };
}
