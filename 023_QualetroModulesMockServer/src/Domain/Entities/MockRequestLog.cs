using Qualetro.Shared.Abstractions;

namespace Qualetro.Modules.MockServer.Domain.Entities;

/// <summary>
/// One request received by a mock server and the response it got. Rows are written in batches
/// from the request path and pruned by the retention job; the fields are fixed once written.
/// </summary>
public class MockRequestLog : Entity
{
    public long MockServerId { get; private set; }
    /// <summary>
    /// The rule that answered the request; null when no rule matched (proxied or not found).
    /// </summary>
    public long? MatchedRuleId { get; private set; }

    public string RequestMethod { get; private set; } = null!;
    public string RequestPath { get; private set; } = null!;
    public string? RequestQuery { get; private set; }
    public string? RequestHeaders { get; private set; }
    public string? RequestBody { get; private set; }
    public string? ClientIp { get; private set; }

    public int ResponseStatusCode { get; private set; }
    public string? ResponseHeaders { get; private set; }
    public string? ResponseBody { get; private set; }
    public bool WasProxied { get; private set; }

    /// <summary>
    /// UTC time the request was received.
    /// </summary>
    public DateTime Timestamp { get; private set; }
    public long ElapsedMilliseconds { get; private set; }

    /// <summary>
    /// API version read from the request by the server's versioning strategy, and the strategy
    /// used; WasFallback is set when no rule of that version matched and another version answered.
    /// </summary>
    public string? ResolvedVersion { get; private set; }
    public string? VersioningStrategy { get; private set; }
    public bool WasFallback { get; private set; }

    public MockServer MockServer { get; private set; } = null!;
    public MockRule? MatchedRule { get; private set; }

    private MockRequestLog() { }
}
