/*
 * Carries what a caller supplies to define a mock rule: request matching patterns, response
 * content, delays, error simulation, rate limiting and state settings.
 */
using Qualetro.Modules.MockServer.Domain.Enums;

namespace Qualetro.Modules.MockServer.Contracts.Dtos;

/// <summary>
/// Only Name and PathPattern are non-nullable; the last three parameters default to null and can be
/// omitted.
/// </summary>
public record CreateMockRuleRequest(
    string Name,
    string? Description,
    string PathPattern,
    HttpMethodType? Method,
    string? QueryPattern,
    string? HeadersPattern,
    int? Priority,
    int? ResponseStatusCode,
    string? ResponseContentType,
    string? ResponseHeaders,
    string? ResponseBody,
    int? DelayMilliseconds,
    int? DelayRandomMaxMilliseconds,
    bool? IsDynamic,
    string? ConditionalResponsesJson,
    ErrorSimulationType? ErrorSimulation,
    int? ErrorSimulationProbability,
    int? RateLimitMaxRequests,
    RateLimitWindow? RateLimitWindow,
    bool? IsStateful,
    string? InitialStateJson,
    ResponseBodyMode? ResponseBodyMode = null,
    string? FixtureName = null,
    string? FixturePipe = null);
