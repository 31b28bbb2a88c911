/*
 * Keeps string key/value state per rule id in process memory, as a concurrent dictionary of
 * concurrent dictionaries, so nothing survives a restart or is shared between processes. Writers
 * create a rule's inner dictionary on demand, but readers never do, so HasState becomes true only
 * after a set, increment, decrement or initialization. Counters are stored as decimal strings and
 * updated through AddOrUpdate.
 */
using System.Collections.Concurrent;
using System.Text.Json;

namespace Qualetro.Modules.MockServer.Infrastructure.Services;

/// <summary>
/// In-memory state manager for Mock Server rules.
/// States are isolated per rule and reset on server restart.
/// </summary>
public class StateManager : IStateManager
{
    private readonly ConcurrentDictionary<long, ConcurrentDictionary<string, string>> _states = new();

    public string? GetValue(long ruleId, string key)
    {
        if (_states.TryGetValue(ruleId, out var ruleState) &&
            ruleState.TryGetValue(key, out var value))
        {
            return value;
        }

        return null;
    }

    public Dictionary<string, string> GetAllState(long ruleId)
    {
        if (_states.TryGetValue(ruleId, out var ruleState))
        {
            // Returns a snapshot copy, so later changes do not appear in it and callers cannot
            // alter stored state through it.
            return new Dictionary<string, string>(ruleState);
        }

        return new Dictionary<string, string>();
    }

    public void SetValue(long ruleId, string key, string value)
    {
        var ruleState = _states.GetOrAdd(ruleId, _ => new ConcurrentDictionary<string, string>());
        ruleState[key] = value;
    }

    public string IncrementValue(long ruleId, string key, int delta = 1)
    {
        var ruleState = _states.GetOrAdd(ruleId, _ => new ConcurrentDictionary<string, string>());
        // AddOrUpdate retries its update delegate under contention until one result is stored, so
        // concurrent increments are not lost. A missing key starts at delta; e.g. two increments
        // by 1 on an absent key give "1" and then "2".
        return ruleState.AddOrUpdate(
            key,
            _ => delta.ToString(),
            (_, currentValue) =>
            {
                // Parsing as long lets counts exceed the int range; e.g. "5" with delta -2 gives
                // "3".
                if (long.TryParse(currentValue, out var current))
                {
                    return (current + delta).ToString();
                }

                // If current value is not a number, treat as 0 + delta
                return delta.ToString();
            });
    }

    public string DecrementValue(long ruleId, string key, int delta = 1)
    {
        // Because a decrement is an increment by the negated delta, a missing key starts at
        // -delta, e.g. "-1".
        return IncrementValue(ruleId, key, -delta);
    }

    public void ResetState(long ruleId)
    {
        // Dropping the whole inner dictionary removes every key for the rule and makes HasState
        // false.
        _states.TryRemove(ruleId, out _);
    }

    public void ResetAllState()
    {
        _states.Clear();
    }

    public void InitializeState(long ruleId, string initialStateJson)
    {
        // Null, empty or whitespace JSON leaves state untouched and creates no entry for the rule.
        if (string.IsNullOrWhiteSpace(initialStateJson))
        {
            return;
        }

        try
        {
            // Only a JSON object fits this type; an array or scalar throws JsonException and is
            // skipped like invalid JSON, while the literal null yields null.
            var initialState = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(initialStateJson);
            if (initialState is null)
            {
                return;
            }

            var ruleState = _states.GetOrAdd(ruleId, _ => new ConcurrentDictionary<string, string>());

            foreach (var (key, jsonElement) in initialState)
            {
                // Only initialize if key doesn't already exist
                if (!ruleState.ContainsKey(key))
                {
                    // Strings are stored without quotes, numbers as their raw text (e.g. 1.50
                    // stays "1.50"), booleans as "true" or "false", null as an empty string, and
                    // objects or arrays as raw JSON.
                    var stringValue = jsonElement.ValueKind switch
                    {
                        JsonValueKind.String => jsonElement.GetString() ?? "",
                        JsonValueKind.Number => jsonElement.GetRawText(),
                        JsonValueKind.True => "true",
                        JsonValueKind.False => "false",
                        JsonValueKind.Null => "",
                        _ => jsonElement.GetRawText()
                    };
                    // TryAdd keeps any value written concurrently between the check and the add,
                    // so initialization never overwrites existing state.
                    ruleState.TryAdd(key, stringValue);
                }
            }
        }
        catch (JsonException)
        {
            // Invalid JSON — silently skip initialization
        }
    }

    public bool HasState(long ruleId)
    {
        return _states.ContainsKey(ruleId);
    }
}
