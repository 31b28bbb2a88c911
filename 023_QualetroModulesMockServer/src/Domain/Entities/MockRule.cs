using Qualetro.Modules.MockServer.Domain.Enums;
using Qualetro.Shared.Abstractions;

namespace Qualetro.Modules.MockServer.Domain.Entities;

/// <summary>
/// Response rule of one mock server: what it matches (path, method, query and header patterns),
/// what it answers (status, content type, headers, body) and how (delay, dynamic body, error
/// simulation, rate limit, state). A rule generated from a spec keeps its source endpoint and spec
/// version, so later syncs can mark it stale or refresh its body.
/// </summary>
public class MockRule : AuditableEntity, ISoftDeletable, ITenantEntity
{
    public long OrganizationId { get; private set; }
    public long MockServerId { get; private set; }
    public string Name { get; private set; } = null!;
    public string? Description { get; private set; }
    public string PathPattern { get; private set; } = null!;
    /// <summary>
    /// Null matches any method.
    /// </summary>
    public HttpMethodType? Method { get; private set; }
    public string? QueryPattern { get; private set; }
    public string? HeadersPattern { get; private set; }
    public int Priority { get; private set; } = 100;
    public bool IsActive { get; private set; } = true;
    /// <summary>
    /// JSON array of tag strings, searched by the global search.
    /// </summary>
    public string? Tags { get; private set; }

    public int ResponseStatusCode { get; private set; } = 200;
    public string ResponseContentType { get; private set; } = "application/json";
    public string? ResponseHeaders { get; private set; }
    public string? ResponseBody { get; private set; }
    public ResponseBodyMode ResponseBodyMode { get; private set; }
    public string? FixtureName { get; private set; }
    public string? FixturePipe { get; private set; }

    public int? DelayMilliseconds { get; private set; }
    public int? DelayRandomMaxMilliseconds { get; private set; }

    public bool IsDynamic { get; private set; }
    public string? ConditionalResponsesJson { get; private set; }
    public ErrorSimulationType ErrorSimulation { get; private set; }
    public int? ErrorSimulationProbability { get; private set; }

    public int? RateLimitMaxRequests { get; private set; }
    public RateLimitWindow? RateLimitWindow { get; private set; }

    public bool IsStateful { get; private set; }
    public string? InitialStateJson { get; private set; }

    /// <summary>
    /// Spec endpoint and spec version the rule was generated from; both null for a hand-made rule.
    /// </summary>
    public long? SourceEndpointId { get; private set; }
    public long? SourceSpecVersionId { get; private set; }
    /// <summary>
    /// Set when the source endpoint is gone from the spec the rule follows.
    /// </summary>
    public bool IsStale { get; private set; }
    /// <summary>
    /// Set when a user edits the body of a spec-derived rule; such a body is no longer refreshed
    /// from the spec until the flag is cleared.
    /// </summary>
    public bool ResponseBodyUserModified { get; private set; }

    public bool IsDeleted { get; private set; }
    public DateTime? DeletedAt { get; private set; }
    public long? DeletedBy { get; private set; }

    public MockServer MockServer { get; private set; } = null!;

    /// <summary>
    /// A rule follows the live draft of its spec only while it is linked to a source endpoint and
    /// its body has not been edited by hand. Not mapped; evaluated in memory.
    /// </summary>
    public bool CanFollowDraftLive => SourceEndpointId.HasValue && !ResponseBodyUserModified;

    private MockRule() { }

    /// <summary>
    /// A new rule is active, static, not dynamic and not stateful. OrganizationId is stamped by the
    /// context on insert.
    /// </summary>
    public static MockRule Create(
        long mockServerId,
        string name,
        string pathPattern,
        HttpMethodType? method,
        int responseStatusCode,
        string responseContentType,
        string? responseBody,
        string? description = null,
        int priority = 100)
    {
        return new MockRule
        {
            MockServerId = mockServerId,
            Name = name,
            PathPattern = pathPattern,
            Method = method,
            ResponseStatusCode = responseStatusCode,
            ResponseContentType = responseContentType,
            ResponseBody = responseBody,
            Description = description,
            Priority = priority,
            IsActive = true
        };
    }

    /// <summary>
    /// A null name or path keeps the current value; description and method are overwritten.
    /// </summary>
    public void Update(string? name, string? description, string? pathPattern, HttpMethodType? method, int priority, bool isActive)
    {
        Name = name ?? Name;
        Description = description;
        PathPattern = pathPattern ?? PathPattern;
        Method = method;
        Priority = priority;
        IsActive = isActive;
    }

    public void UpdateMatching(string? queryPattern, string? headersPattern)
    {
        QueryPattern = queryPattern;
        HeadersPattern = headersPattern;
    }

    /// <summary>
    /// A null content type falls back to application/json, the column's default.
    /// </summary>
    public void UpdateResponse(int statusCode, string? contentType, string? responseHeaders, string? responseBody)
    {
        ResponseStatusCode = statusCode;
        ResponseContentType = contentType ?? "application/json";
        ResponseHeaders = responseHeaders;
        ResponseBody = responseBody;
    }

    public void UpdateDelay(int? delayMilliseconds, int? delayRandomMaxMilliseconds)
    {
        DelayMilliseconds = delayMilliseconds;
        DelayRandomMaxMilliseconds = delayRandomMaxMilliseconds;
    }

    /// <summary>
    /// Every argument is written, so a caller that passes only the flag clears the conditional
    /// responses and the error simulation.
    /// </summary>
    public void UpdateDynamicSettings(
        bool isDynamic,
        string? conditionalResponsesJson = null,
        ErrorSimulationType errorSimulation = ErrorSimulationType.None,
        int? errorSimulationProbability = null)
    {
        IsDynamic = isDynamic;
        ConditionalResponsesJson = conditionalResponsesJson;
        ErrorSimulation = errorSimulation;
        ErrorSimulationProbability = errorSimulationProbability;
    }

    public void SetResponseBodyMode(ResponseBodyMode mode, string? fixtureName, string? fixturePipe)
    {
        ResponseBodyMode = mode;
        FixtureName = fixtureName;
        FixturePipe = fixturePipe;
    }

    public void UpdateRateLimiting(int? maxRequests, RateLimitWindow? window)
    {
        RateLimitMaxRequests = maxRequests;
        RateLimitWindow = window;
    }

    public void UpdateStatefulSettings(bool isStateful, string? initialStateJson)
    {
        IsStateful = isStateful;
        InitialStateJson = initialStateJson;
    }

    public void SetSourceEndpoint(long? endpointId) => SourceEndpointId = endpointId;
    public void SetSourceSpecVersion(long? specVersionId) => SourceSpecVersionId = specVersionId;

    public void MarkAsStale() => IsStale = true;
    public void ClearStale() => IsStale = false;

    public void MarkResponseBodyCustomized() => ResponseBodyUserModified = true;
    public void ClearResponseBodyCustomized() => ResponseBodyUserModified = false;

    /// <summary>
    /// Soft delete. The row stays with the flag, the UTC time and the optional user id.
    /// </summary>
    public void Delete(long? deletedBy = null)
    {
        IsDeleted = true;
        DeletedAt = DateTime.UtcNow;
        DeletedBy = deletedBy;
    }
}
