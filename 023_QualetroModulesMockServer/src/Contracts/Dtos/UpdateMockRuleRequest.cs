namespace Qualetro.Modules.MockServer.Contracts.Dtos;

using Qualetro.Modules.MockServer.Domain.Enums;

/// <summary>
/// Request body for updating an existing mock rule.
/// The optional tail parameters (<c>ResponseBodyMode</c>, <c>FixtureName</c>,
/// <c>FixturePipe</c>, <c>ExpectedRowVersion</c>) default to null, so payloads
/// that omit them still bind.
/// </summary>
public record UpdateMockRuleRequest(
    string Name,
    string? Description,
    string? PathPattern,
    HttpMethodType? Method,
    string? QueryPattern,
    string? HeadersPattern,
    int Priority,
    bool IsActive,
    int ResponseStatusCode,
    string? ResponseContentType,
    string? ResponseHeaders,
    string? ResponseBody,
    int? DelayMilliseconds,
    int? DelayRandomMaxMilliseconds,
    bool IsDynamic,
    string? ConditionalResponsesJson,
    ErrorSimulationType ErrorSimulation,
    int? ErrorSimulationProbability,
    int? RateLimitMaxRequests,
    RateLimitWindow? RateLimitWindow,
    bool IsStateful,
    string? InitialStateJson,
    ResponseBodyMode? ResponseBodyMode = null,
    string? FixtureName = null,
    string? FixturePipe = null,
    byte[]? ExpectedRowVersion = null);
