/*
 * Holds an optional status code, content type, headers and body, each of which may be null.
 */
namespace Qualetro.Modules.MockServer.Infrastructure.Services;

public record ConditionalResponse(int? StatusCode, string? ContentType, Dictionary<string, string>? Headers, string? ResponseBody);
