/*
 * Runs user JavaScript before a request and after a response inside a Jint engine with statement,
 * time and memory limits and strict mode. Each run builds a fresh engine and exposes a request or
 * response object, a copy of the environment variables, the rb helper set and a capped console,
 * then executes the script. The pre-request helpers write straight into the caller's context, so
 * URL, method, body, header and runtime-variable changes land there while the script runs.
 * Failures are returned as Success = false with an Error text rather than thrown. The
 * post-response path also parses the body for jsonPath and json lookups.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Jint;

namespace Qualetro.Modules.Testing.Infrastructure.Services;

public class ScriptExecutionService : IScriptExecutionService
{
    /// <summary>
    /// These limits feed CreateEngine. The error texts in both catch chains repeat the same
    /// numbers, so change the constants and the texts together.
    /// </summary>
    private const int MaxStatements = 10_000;
    private const int TimeoutSeconds = 5;
    private const int MaxMemoryBytes = 4 * 1024 * 1024; // 4 MB
    private const int MaxConsoleOutputLines = 100;
    private const int MaxConsoleLineLength = 1000;

    /// <summary>
    /// The result starts as successful and only a catch block flips it, so a script that does
    /// nothing returns Success = true.
    /// </summary>
    public ScriptExecutionResult ExecutePreRequestScript(string script, PreRequestScriptContext context)
    {
        var result = new ScriptExecutionResult { Success = true };

        // Engine setup and execution share one try, so a failure while exposing objects is
        // reported the same way as a script error.
        try
        {
            // A fresh engine per call means no globals carry over between scripts. The request
            // setters and header helpers below write directly into context, so edits made before a
            // later failure stay on the caller's context, while SetVariables is only copied after
            // Execute returns.
            var engine = CreateEngine(result);

            // Expose request-related variables
            engine.SetValue("request", new
            {
                url = context.Url,
                method = context.Method,
                body = context.Body,
                getHeader = new Func<string, string?>((name) =>
                    context.Headers.TryGetValue(name, out var value) ? value : null),
                addHeader = new Action<string, string>((name, value) =>
                    context.Headers[name] = value),
                removeHeader = new Action<string>((name) =>
                    context.Headers.Remove(name)),
                setUrl = new Action<string>((url) => context.Url = url),
                setMethod = new Action<string>((method) => context.Method = method),
                setBody = new Action<string>((body) => context.Body = body)
            });

            // Expose environment variables (read-only)
            ExposeEnvVariables(engine, context.EnvVariables);

            // Expose rb.* utilities
            ExposeRbUtilities(engine, result, context.RuntimeVariables);

            // Expose console (limited)
            ExposeConsole(engine, result);

            // Execute script
            engine.Execute(script);

            // Update set variables
            result.SetVariables = new Dictionary<string, string>(context.RuntimeVariables);
        }
        catch (Jint.Runtime.StatementsCountOverflowException)
        {
            // The Jint-specific handlers must stay ahead of the general Exception handler, which
            // maps everything else, setup errors included, to a generic message.
            result.Success = false;
            result.Error = "Script exceeded maximum statement count (10,000).";
        }
        catch (TimeoutException)
        {
            result.Success = false;
            result.Error = "Script execution timed out (5 seconds).";
        }
        catch (Jint.Runtime.MemoryLimitExceededException)
        {
            result.Success = false;
            result.Error = "Script exceeded memory limit (4 MB).";
        }
        catch (Jint.Runtime.JavaScriptException ex)
        {
            result.Success = false;
            result.Error = $"JavaScript error: {ex.Message}";
        }
        catch (Exception ex)
        {
            result.Success = false;
            result.Error = $"Script execution failed: {ex.Message}";
        }

        // On failure SetVariables is not filled in here, although rb.setVariable may already have
        // written into context.RuntimeVariables.
        return result;
    }

    /// <summary>
    /// Follows the same flow as ExecutePreRequestScript, but exposes response data instead of
    /// request setters and passes allowFail so that rb.fail is available.
    /// </summary>
    public ScriptExecutionResult ExecutePostResponseScript(string script, PostResponseScriptContext context)
    {
        var result = new ScriptExecutionResult { Success = true };

        try
        {
            var engine = CreateEngine(result);

            // Parse response body JSON if possible
            JsonNode? bodyJson = null;
            // The body is parsed once up front, so every jsonPath call reuses the same tree. An
            // empty body or invalid JSON leaves bodyJson null, and jsonPath then returns null.
            if (!string.IsNullOrEmpty(context.Body))
            {
                try
                {
                    bodyJson = JsonNode.Parse(context.Body);
                }
                catch
                {
                    // Body is not JSON, keep as null
                }
            }

            // Expose response variables with jsonPath helper
            engine.SetValue("response", new
            {
                status = context.StatusCode,
                headers = context.Headers,
                body = context.Body,
                elapsed = context.ElapsedMs,
                getHeader = new Func<string, string?>((name) =>
                    context.Headers.TryGetValue(name, out var value) ? value : null),
                jsonPath = new Func<string, object?>((path) =>
                {
                    if (bodyJson == null)
                        return null;
                    return EvaluateJsonPath(bodyJson, path);
                }),
                json = new Func<object?>(() =>
                {
                    // json() parses on each call with Jint's own parser so the script gets a
                    // native JavaScript value. An empty or unparsable body yields null instead of
                    // an error.
                    if (string.IsNullOrEmpty(context.Body))
                        return null;
                    try
                    {
                        return new Jint.Native.Json.JsonParser(engine).Parse(context.Body);
                    }
                    catch
                    {
                        return null;
                    }
                })
            });

            // Expose environment variables (read-only)
            ExposeEnvVariables(engine, context.EnvVariables);

            // Expose rb.* utilities (including assertion methods)
            ExposeRbUtilities(engine, result, context.RuntimeVariables, allowFail: true);

            // Expose console (limited)
            ExposeConsole(engine, result);

            // Execute script
            engine.Execute(script);

            // Update set variables
            result.SetVariables = new Dictionary<string, string>(context.RuntimeVariables);
        }
        catch (Jint.Runtime.StatementsCountOverflowException)
        {
            result.Success = false;
            result.Error = "Script exceeded maximum statement count (10,000).";
        }
        catch (TimeoutException)
        {
            result.Success = false;
            result.Error = "Script execution timed out (5 seconds).";
        }
        catch (Jint.Runtime.MemoryLimitExceededException)
        {
            result.Success = false;
            result.Error = "Script exceeded memory limit (4 MB).";
        }
        catch (Jint.Runtime.JavaScriptException ex)
        {
            result.Success = false;
            result.Error = $"JavaScript error: {ex.Message}";
        }
        catch (Exception ex)
        {
            result.Success = false;
            result.Error = $"Script execution failed: {ex.Message}";
        }

        return result;
    }

    /// <summary>
    /// MaxStatements, TimeoutInterval and LimitMemory make Jint stop the script once a limit is
    /// crossed, which leads into the callers' catch blocks. Strict runs scripts in JavaScript
    /// strict mode.
    /// </summary>
    private Jint.Engine CreateEngine(ScriptExecutionResult result)
    {
        return new Jint.Engine(options =>
        {
            options.MaxStatements(MaxStatements);
            options.TimeoutInterval(TimeSpan.FromSeconds(TimeoutSeconds));
            options.LimitMemory(MaxMemoryBytes);
            options.Strict = true;
        });
    }

    /// <summary>
    /// Copying into a fresh dictionary means anything the script does to env touches only the copy
    /// and never the caller's dictionary.
    /// </summary>
    private void ExposeEnvVariables(Jint.Engine engine, IReadOnlyDictionary<string, string> envVariables)
    {
        // Create a read-only object for environment variables
        var dict = new Dictionary<string, object?>();
        foreach (var (key, value) in envVariables)
        {
            dict[key] = value;
        }

        engine.SetValue("env", dict);
    }

    /// <summary>
    /// runtimeVariables is shared with the caller: setVariable and getVariable work on it directly,
    /// and the callers snapshot it into SetVariables after the script finishes.
    /// </summary>
    private void ExposeRbUtilities(Jint.Engine engine, ScriptExecutionResult result,
        Dictionary<string, string> runtimeVariables, bool allowFail = false)
    {
        // base64Decode throws from Convert.FromBase64String when its input is not valid Base64.
        var utilities = new Dictionary<string, object?>
        {
            ["setVariable"] = new Action<string, object?>((name, value) =>
            {
                // null or undefined is stored as an empty string and other values as their
                // ToString text, so getVariable returns text, or null for a name that was never
                // set.
                runtimeVariables[name] = value?.ToString() ?? string.Empty;
            }),
            ["getVariable"] = new Func<string, string?>((name) =>
                runtimeVariables.TryGetValue(name, out var value) ? value : null),
            ["base64Encode"] = new Func<string, string>((str) =>
                Convert.ToBase64String(Encoding.UTF8.GetBytes(str))),
            ["base64Decode"] = new Func<string, string>((str) =>
                Encoding.UTF8.GetString(Convert.FromBase64String(str))),
            ["sha256"] = new Func<string, string>((str) =>
            {
                // Hashes the UTF-8 bytes and returns 64 lowercase hex characters.
                var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(str));
                return Convert.ToHexString(bytes).ToLowerInvariant();
            }),
            ["generateUuid"] = new Func<string>(() => Guid.NewGuid().ToString()),
            ["timestamp"] = new Func<long>(() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()),
            ["isoTimestamp"] = new Func<string>(() => DateTime.UtcNow.ToString("o"))
        };

        // Only expose fail() for post-response scripts
        if (allowFail)
        {
            // fail() only records the outcome and does not stop the script. Success stays true, a
            // later call overwrites the message, and a null message gets a default text.
            utilities["fail"] = new Action<string?>((message) =>
            {
                result.ShouldFail = true;
                result.FailureMessage = message ?? "Test failed by script";
            });
        }

        engine.SetValue("rb", utilities);
    }

    /// <summary>console.* take any number of arguments, as in a browser.</summary>
    private delegate void ConsoleWriter(params object?[] args);

    /// <summary>
    /// Each level prefixes its lines with its own name, and all four levels append to the same
    /// capped list on result.
    /// </summary>
    private void ExposeConsole(Jint.Engine engine, ScriptExecutionResult result)
    {
        engine.SetValue("console", new
        {
            log = new ConsoleWriter((params object?[] args) => AddConsoleOutput(result, "log", args)),
            info = new ConsoleWriter((params object?[] args) => AddConsoleOutput(result, "info", args)),
            warn = new ConsoleWriter((params object?[] args) => AddConsoleOutput(result, "warn", args)),
            error = new ConsoleWriter((params object?[] args) => AddConsoleOutput(result, "error", args))
        });
    }

    private void AddConsoleOutput(ScriptExecutionResult result, string level, object?[] args)
    {
        // Once 100 lines are stored, further calls are dropped without any marker.
        if (result.ConsoleOutput.Count >= MaxConsoleOutputLines)
            return;

        // Arguments are joined with spaces and a null argument becomes "undefined", so
        // console.log("id", null) stores "[log] id undefined".
        var message = string.Join(" ", args.Select(a => a?.ToString() ?? "undefined"));
        // A message longer than 1000 characters keeps its first 1000 and gains "...", so a stored
        // message is at most 1003 characters plus the level prefix.
        if (message.Length > MaxConsoleLineLength)
            message = message[..MaxConsoleLineLength] + "...";

        result.ConsoleOutput.Add($"[{level}] {message}");
    }

    /// <summary>
    /// Walks a small JSONPath subset of dotted property names and integer array indexes in
    /// brackets. For example, on {"items":[{"id":7}]} the path "$.items[0].id" splits into items,
    /// [0] and id and returns 7 as a double. A missing property, a wrong node kind or an
    /// out-of-range index returns null. An empty path or "$" returns the whole body as JSON text.
    /// </summary>
    private object? EvaluateJsonPath(JsonNode root, string path)
    {
        // Simple JSONPath supporting:
        // - $.foo - root property
        // - $.foo.bar - nested property
        // - $.foo[0] - array index
        // - $.foo[0].bar - mixed

        if (string.IsNullOrEmpty(path) || path == "$")
            return root.ToJsonString();

        // Remove leading $ if present
        if (path.StartsWith("$."))
            path = path[2..];
        else if (path.StartsWith("$"))
            path = path[1..];

        // A path without a leading $ is walked the same way, so "items[0]" matches "$.items[0]".
        var current = root;
        var segments = ParsePathSegments(path);

        foreach (var segment in segments)
        {
            // A JSON null or a property missing at the previous step ends the walk with null.
            if (current == null)
                return null;

            if (segment.StartsWith('[') && segment.EndsWith(']'))
            {
                // Array index
                var indexStr = segment[1..^1];
                // Negative, non-numeric or quoted indexes such as ['a'] fail here and return null,
                // so bracket syntax only indexes arrays.
                if (int.TryParse(indexStr, out var index) && current is JsonArray array)
                {
                    if (index >= 0 && index < array.Count)
                        current = array[index];
                    else
                        return null;
                }
                else
                {
                    return null;
                }
            }
            else
            {
                // Property name
                if (current is JsonObject obj)
                    current = obj[segment];
                else
                    return null;
            }
        }

        // Convert JsonNode to a plain value
        if (current == null)
            return null;

        // Leaf values reach the script as plain CLR values: strings, doubles and booleans. Objects
        // and arrays skip this branch and are returned as JSON text.
        if (current is JsonValue jsonValue)
        {
            if (jsonValue.TryGetValue<System.Text.Json.JsonElement>(out var element))
            {
                return element.ValueKind switch
                {
                    System.Text.Json.JsonValueKind.String => element.GetString(),
                    System.Text.Json.JsonValueKind.Number => element.GetDouble(),
                    System.Text.Json.JsonValueKind.True => true,
                    System.Text.Json.JsonValueKind.False => false,
                    _ => null
                };
            }
            // A value that is not backed by a JsonElement is returned as it is stored in the node.
            return jsonValue.GetValue<object>();
        }

        return current.ToJsonString();
    }

    /// <summary>
    /// Splits on dots outside brackets and keeps each bracket group, brackets included, as its own
    /// segment, so "a.b[2].c" gives a, b, [2] and c. Empty segments from doubled dots or from a dot
    /// right after ] are skipped.
    /// </summary>
    private List<string> ParsePathSegments(string path)
    {
        var segments = new List<string>();
        var current = new StringBuilder();
        var inBracket = false;

        foreach (var c in path)
        {
            // A dot inside brackets is kept as part of the bracket segment.
            if (c == '.' && !inBracket)
            {
                if (current.Length > 0)
                {
                    segments.Add(current.ToString());
                    current.Clear();
                }
            }
            else if (c == '[')
            {
                if (current.Length > 0)
                {
                    segments.Add(current.ToString());
                    current.Clear();
                }
                inBracket = true;
                current.Append(c);
            }
            else if (c == ']')
            {
                inBracket = false;
                current.Append(c);
                segments.Add(current.ToString());
                current.Clear();
            }
            else
            {
                current.Append(c);
            }
        }

        // An unclosed bracket at the end, as in "a[1", is kept as the segment "[1".
        // EvaluateJsonPath then treats that segment as a property name.
        if (current.Length > 0)
        {
            segments.Add(current.ToString());
        }

        return segments;
    }
}
