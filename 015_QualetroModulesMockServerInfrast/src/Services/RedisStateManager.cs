/*
 * Stores per-rule mock state as Redis hash fields under one key per rule built by Key, with every
 * value kept as a string. Reads, writes and counters go straight to Redis on each call with no
 * local caching. InitializeState seeds fields from a JSON object without overwriting existing
 * ones, and the reset methods delete whole keys.
 */
using System.Text;
using Microsoft.Extensions.Logging;
using StackExchange.Redis;

namespace Qualetro.Modules.MockServer.Infrastructure.Services;

/// <summary>
/// Redis-backed mock state store. Each rule's state lives in a Redis hash keyed by
/// "mockstate:{ruleId}" with the user-defined keys as fields.
///
/// TTLs are intentionally not applied: state stays for as long as the rule exists.
/// Use ResetState to clear.
/// </summary>
public sealed class RedisStateManager : IStateManager
{
    private readonly IConnectionMultiplexer _multiplexer;
    private readonly ILogger<RedisStateManager> _logger;

    private const string KeyPrefix = "mockstate:";

    public RedisStateManager(
        IConnectionMultiplexer multiplexer,
        ILogger<RedisStateManager> logger)
    {
        _multiplexer = multiplexer ?? throw new ArgumentNullException(nameof(multiplexer));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _logger.LogInformation("[MockServer] StateManager using Redis backend");
    }

    private IDatabase Db => _multiplexer.GetDatabase();

    private static string Key(long ruleId) => $"{KeyPrefix}{ruleId}";

    public string? GetValue(long ruleId, string key)
    {
        var value = Db.HashGet(Key(ruleId), key);
        // Returns null when either the hash or the field is absent.
        return value.IsNull ? null : (string?)value;
    }

    public Dictionary<string, string> GetAllState(long ruleId)
    {
        var entries = Db.HashGetAll(Key(ruleId));
        var result = new Dictionary<string, string>(entries.Length);
        foreach (var entry in entries)
        {
            var name = (string?)entry.Name;
            var value = (string?)entry.Value;
            // Entries whose name or value does not convert to a string are skipped.
            if (name is not null && value is not null)
                result[name] = value;
        }
        return result;
    }

    public void SetValue(long ruleId, string key, string value)
    {
        Db.HashSet(Key(ruleId), key, value);
    }

    public string IncrementValue(long ruleId, string key, int delta = 1)
    {
        var hashKey = Key(ruleId);
        try
        {
            // HINCRBY treats a missing field as 0, so the first increment of an unset key returns
            // delta.
            var newValue = Db.HashIncrement(hashKey, key, delta);
            return newValue.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
        catch (RedisServerException ex) when (ex.Message.Contains("not an integer", StringComparison.OrdinalIgnoreCase))
        {
            // Stored value isn't a number: reset to delta.
            var seed = delta.ToString(System.Globalization.CultureInfo.InvariantCulture);
            // For example, a field holding "abc" incremented by 2 becomes "2".
            Db.HashSet(hashKey, key, seed);
            return seed;
        }
    }

    public string DecrementValue(long ruleId, string key, int delta = 1)
    {
        return IncrementValue(ruleId, key, -delta);
    }

    public void ResetState(long ruleId)
    {
        Db.KeyDelete(Key(ruleId));
    }

    public void ResetAllState()
    {
        foreach (var endpoint in _multiplexer.GetEndPoints())
        {
            var server = _multiplexer.GetServer(endpoint);
            // Replicas hold copies of primary keys, so scanning only primaries visits each key
            // once per shard.
            if (server.IsReplica) continue;
            // Keys scans by pattern on that server, and each match is deleted with its own call.
            foreach (var key in server.Keys(pattern: $"{KeyPrefix}*"))
                Db.KeyDelete(key);
        }
    }

    public void InitializeState(long ruleId, string initialStateJson)
    {
        // Blank input is ignored, and so is JSON that does not parse as an object, with no error
        // raised.
        if (string.IsNullOrWhiteSpace(initialStateJson)) return;

        Dictionary<string, System.Text.Json.JsonElement>? parsed;
        try
        {
            parsed = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, System.Text.Json.JsonElement>>(initialStateJson);
        }
        catch (System.Text.Json.JsonException)
        {
            return;
        }

        if (parsed is null) return;

        var hashKey = Key(ruleId);
        foreach (var (key, element) in parsed)
        {
            // Strings are stored unquoted, numbers and nested objects or arrays as their raw JSON
            // text, booleans as true or false, and null as an empty string. For {"n":5,"s":"a"}
            // the fields become "5" and "a".
            var value = element.ValueKind switch
            {
                System.Text.Json.JsonValueKind.String => element.GetString() ?? "",
                System.Text.Json.JsonValueKind.Number => element.GetRawText(),
                System.Text.Json.JsonValueKind.True => "true",
                System.Text.Json.JsonValueKind.False => "false",
                System.Text.Json.JsonValueKind.Null => "",
                _ => element.GetRawText()
            };
            // When.NotExists keeps fields that already hold a value, so initializing again does
            // not undo state changed by earlier requests.
            Db.HashSet(hashKey, key, value, When.NotExists);
        }
    }

    public bool HasState(long ruleId)
    {
        return Db.KeyExists(Key(ruleId));
    }
}
