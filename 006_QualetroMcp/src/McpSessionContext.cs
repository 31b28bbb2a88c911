using Qualetro.Modules.Identity.Contracts.Dtos;
using Qualetro.Shared.Authorization;

namespace Qualetro.Mcp;

/// <summary>
/// Per-session context for an MCP connection.
/// Tracks the currently selected organization and project so tools don't
/// need to pass IDs on every single call — the AI sets context once with
/// `set_context` and subsequent tool calls use it automatically.
/// </summary>
public class McpSessionContext
{
    // ── User identity (always set after auth) ───────────────────────────

    public long? UserId { get; set; }
    public Guid? UserPublicId { get; set; }
    public string? UserName { get; set; }

    // ── Org context ───────────────────────────────────────────────────

    public long? OrganizationId { get; set; }
    public Guid? OrganizationPublicId { get; set; }
    public string? OrganizationName { get; set; }

    // ── Project context ───────────────────────────────────────────────

    public long? ProjectId { get; set; }
    public Guid? ProjectPublicId { get; set; }
    public string? ProjectName { get; set; }

    // ── Identity permissions ──────────────────────────────────────────

    public MemberRole? Role { get; set; }
    public IReadOnlyList<ApiKeyScopeDto>? ApiKeyScopes { get; set; }

    // ── Usage metering ───────────────────────────────────────────────

    /// <summary>Number of MCP tool invocations made on this session.</summary>
    public int ToolCallCount { get; private set; }

    /// <summary>Number of MCP tool invocations that returned an error.</summary>
    public int ToolErrorCount { get; private set; }

    /// <summary>Accumulated tool execution time in milliseconds.</summary>
    public long TotalToolDurationMs { get; private set; }

    /// <summary>Accumulated response payload size in bytes (approximation of tokens consumed).</summary>
    public long TotalResponseBytes { get; private set; }

    /// <summary>Name of the tool that last completed on this session.</summary>
    public string? LastToolName { get; private set; }

    /// <summary>UTC timestamp of the last tool call.</summary>
    public DateTime? LastToolCallAt { get; private set; }
    /// <summary>
    /// One lock covers all usage fields, so a single call's counters, totals and last-tool data are
    /// written together. It is separate from the toolset lock, so metering never waits on toolset
    /// changes.
    /// </summary>
    private readonly object _usageLock = new();
    /// <summary>
    /// Ordinal keys, so tool names that differ only in case are counted as separate tools.
    /// </summary>
    private readonly Dictionary<string, int> _callsByTool = new(StringComparer.Ordinal);

    /// <summary>Record a completed tool invocation. Thread-safe.</summary>
    public void RecordToolCall(string toolName, long durationMs, long responseBytes, bool isError)
    {
        lock (_usageLock)
        {
            ToolCallCount++;
            // Failed calls also count in ToolCallCount, so ToolErrorCount never exceeds
            // ToolCallCount.
            if (isError) ToolErrorCount++;
            TotalToolDurationMs += durationMs;
            TotalResponseBytes += responseBytes;
            LastToolName = toolName;
            // This is stamped when the call is recorded, which is after the tool has finished, not
            // when it started.
            LastToolCallAt = DateTime.UtcNow;
            // A tool's first call reads 0 and stores 1.
            _callsByTool[toolName] = _callsByTool.GetValueOrDefault(toolName) + 1;
        }
    }

    /// <summary>Snapshot of per-tool invocation counts. Thread-safe copy.</summary>
    public IReadOnlyDictionary<string, int> GetCallsByTool()
    {
        lock (_usageLock)
        {
            // The copy is taken under the lock so callers can enumerate it while other calls keep
            // recording.
            return new Dictionary<string, int>(_callsByTool, StringComparer.Ordinal);
        }
    }

    // ── Session lifecycle ──────────────────────────────────────────────

    /// <summary>When this session was created.</summary>
    public DateTime CreatedAt { get; } = DateTime.UtcNow;

    /// <summary>Last time this session was accessed (used for cleanup).</summary>
    public DateTime LastAccessedAt { get; set; } = DateTime.UtcNow;

    // ── Toolset activation ────────────────────────────────────────────

    /// <summary>
    /// Toolsets enabled on this session via <c>enable_toolsets</c>. Core toolsets
    /// are visible without being listed here. Access is guarded by a lock.
    /// </summary>
    private readonly object _toolsetLock = new();
    /// <summary>
    /// Slugs are compared ordinally, so they must arrive in the same case as defined. ParseSlugs
    /// lowercases them first.
    /// </summary>
    private readonly HashSet<string> _enabledToolsets = new(StringComparer.Ordinal);

    public void EnableToolsets(IEnumerable<string> slugs)
    {
        lock (_toolsetLock)
        {
            // Enabling only adds, and duplicates are ignored. Nothing on this class disables a
            // toolset once it is enabled.
            foreach (var s in slugs) _enabledToolsets.Add(s);
        }
    }

    public bool IsToolsetEnabled(string slug)
    {
        lock (_toolsetLock) return _enabledToolsets.Contains(slug);
    }

    public IReadOnlyCollection<string> GetEnabledToolsets()
    {
        // Returns a copy, so callers can iterate it while other threads enable more toolsets.
        lock (_toolsetLock) return _enabledToolsets.ToList();
    }

    // ── Helpers for tools ──────────────────────────────────────────────

    /// <summary>Throws if no org context set.</summary>
    public void RequireOrgContext()
    {
        if (OrganizationId == null)
            throw new McpContextException(
                "No organization context set. Call the 'set_context' tool first with an organizationId.");
    }

    /// <summary>Throws if no project context set.</summary>
    public void RequireProjectContext()
    {
        // The org check runs first, so a session with neither org nor project gets the
        // organization message.
        RequireOrgContext();
        // A project counts as set only when ProjectPublicId is set, whatever ProjectId holds.
        if (ProjectPublicId == null)
            throw new McpContextException(
                "No project context set. Call the 'set_context' tool with a projectId.");
    }

    /// <summary>True when a user has been authenticated for this session.</summary>
    public bool IsAuthenticated => UserId != null;
}
