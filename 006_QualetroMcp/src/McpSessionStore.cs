using System.Collections.Concurrent;

namespace Qualetro.Mcp;

/// <summary>
/// Thread-safe in-memory store of per-session context.
/// Keyed by the MCP transport's SessionId.
/// </summary>
public class McpSessionStore
{
    private readonly ConcurrentDictionary<string, McpSessionContext> _sessions = new();

    public McpSessionContext GetOrCreate(string sessionId)
    {
        // Concurrent first requests for one id all get the same stored context, even if the
        // factory runs more than once.
        return _sessions.GetOrAdd(sessionId, _ => new McpSessionContext());
    }

    public McpSessionContext? Get(string sessionId)
    {
        // Returns null for an unknown id and never creates an entry.
        _sessions.TryGetValue(sessionId, out var context);
        return context;
    }

    /// <summary>
    /// Remove a session. Returns true if one existed.
    /// </summary>
    public bool Remove(string sessionId) => _sessions.TryRemove(sessionId, out _);

    /// <summary>Total number of active sessions (useful for monitoring).</summary>
    public int ActiveSessionCount => _sessions.Count;

    /// <summary>
    /// Remove sessions idle longer than the specified timeout.
    /// Call this periodically (e.g. from a background timer or on each request).
    /// </summary>
    public int CleanupIdleSessions(TimeSpan idleTimeout)
    {
        // With a 30-minute timeout, any session not accessed in the last 30 minutes is removed.
        var cutoff = DateTime.UtcNow - idleTimeout;
        var removed = 0;
        // A ConcurrentDictionary may be enumerated while entries are removed, so removing inside
        // this loop does not throw.
        foreach (var kvp in _sessions)
        {
            // TryRemove fails if another thread already removed the key, and only removals made
            // here are counted.
            if (kvp.Value.LastAccessedAt < cutoff && _sessions.TryRemove(kvp.Key, out _))
                removed++;
        }
        return removed;
    }
}

/// <summary>
/// Thrown when a tool requires context (org/project) that hasn't been set.
/// The message is user-facing and should tell the AI exactly what to call.
/// </summary>
public class McpContextException : Exception
{
    /// <summary>
    /// The message goes back to the assistant as is, so it should name the tool and argument to
    /// use.
    /// </summary>
    public McpContextException(string message) : base(message) { }
}
