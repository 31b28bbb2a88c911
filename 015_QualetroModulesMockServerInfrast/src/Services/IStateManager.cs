namespace Qualetro.Modules.MockServer.Infrastructure.Services;

/// <summary>
/// Per-rule key/value state for stateful mocks. Values are stored as strings, so numeric increments
/// and decrements parse and reformat them. Increment and decrement are atomic per key, while
/// separate get and set calls are not atomic together.
/// </summary>
public interface IStateManager
{
    /// <summary>
    /// Get a state value for a rule.
    /// </summary>
    string? GetValue(long ruleId, string key);

    /// <summary>
    /// Get all state for a rule.
    /// </summary>
    Dictionary<string, string> GetAllState(long ruleId);

    /// <summary>
    /// Set a state value for a rule.
    /// </summary>
    void SetValue(long ruleId, string key, string value);

    /// <summary>
    /// Atomically increment a numeric state value and return the new value.
    /// </summary>
    string IncrementValue(long ruleId, string key, int delta = 1);

    /// <summary>
    /// Atomically decrement a numeric state value and return the new value.
    /// </summary>
    string DecrementValue(long ruleId, string key, int delta = 1);

    /// <summary>
    /// Reset state for a specific rule.
    /// </summary>
    void ResetState(long ruleId);

    /// <summary>
    /// Reset all state.
    /// </summary>
    void ResetAllState();

    /// <summary>
    /// Initialize state from JSON for a rule.
    /// </summary>
    void InitializeState(long ruleId, string initialStateJson);

    /// <summary>
    /// Check if state exists for a rule.
    /// </summary>
    bool HasState(long ruleId);
}
