/*
 * Immutable record of a response: status, headers, body, elapsed milliseconds, an optional error
 * and an optional timing breakdown.
 */
namespace Qualetro.Modules.Testing.Contracts.Dtos;

public record ProxyResponseDto(
    int StatusCode,
    string StatusText,
    Dictionary<string, string> Headers,
    string Body,
    long ElapsedMilliseconds,
    string? Error,
    TimingBreakdownDto? TimingBreakdown = null);
