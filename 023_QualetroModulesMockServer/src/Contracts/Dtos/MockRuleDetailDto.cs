using Qualetro.Modules.MockServer.Domain.Enums;

namespace Qualetro.Modules.MockServer.Contracts.Dtos;

/// <summary>
/// Full DTO for a mock rule detail view.
/// Carries the matching, response and behavior fields of a mock rule.
/// </summary>
public record MockRuleDetailDto(
    Guid Id,
    string Name,
    string Description,
    string PathPattern,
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
    Guid? SourceEndpointId,
    Guid? SourceSpecVersionId,
    bool IsStale,
    bool IsFollowingDraftLive,
    DateTime CreatedAt,
    DateTime? ModifiedAt,
    // Fixture fields
    ResponseBodyMode ResponseBodyMode = ResponseBodyMode.Static,
    string? FixtureName = null,
    string? FixturePipe = null,
    string? RowVersion = null);
