using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Qualetro.Modules.Projects.Application.Services;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Projects.Infrastructure.Services;

/// <summary>
/// Reads .env text and JSON (an array of {key, value, isSecret, description} objects, as
/// <see cref="VariableExportService"/> writes, or a flat {"KEY": value} object). A key that occurs
/// twice keeps its last value. Malformed input is a validation error.
/// </summary>
public partial class VariableImportService : IVariableImportService
{
    /// <summary>Parts of a key name that mark a value as a credential.</summary>
    private static readonly string[] SecretKeyMarkers =
    [
        "SECRET", "PASSWORD", "PASSWD", "PWD", "TOKEN", "API_KEY", "APIKEY", "PRIVATE_KEY",
        "ACCESS_KEY", "CREDENTIAL", "AUTH", "CONNECTION_STRING", "CONNECTIONSTRING", "SIGNING_KEY",
        "ENCRYPTION_KEY", "CLIENT_KEY", "SESSION_KEY", "COOKIE"
    ];

    public IReadOnlyList<ParsedVariable> ParseEnv(string content)
    {
        // Keys compare ignoring case, so api_key and API_KEY are one variable.
        var result = new Dictionary<string, ParsedVariable>(StringComparer.OrdinalIgnoreCase);
        var order = new List<string>();
        string? pendingDescription = null;

        var lines = content.Replace("\r\n", "\n").Split('\n');
        for (var i = 0; i < lines.Length; i++)
        {
            var line = lines[i].Trim();
            if (line.Length == 0)
            {
                // A blank line drops the pending comment, so a comment separated from its key by a
                // blank line does not become its description.
                pendingDescription = null;
                continue;
            }

            // A comment line right above a key becomes its description.
            if (line.StartsWith('#'))
            {
                var text = line[1..].Trim();
                pendingDescription = pendingDescription is null ? text : pendingDescription + "\n" + text;
                continue;
            }

            // Only a lowercase "export " prefix is stripped.
            if (line.StartsWith("export ", StringComparison.Ordinal))
                line = line["export ".Length..].TrimStart();

            var eq = line.IndexOf('=');
            // Rejects a line with no '=' (index -1) and a line whose key is empty ('=' first).
            if (eq <= 0)
                throw new ValidationException($"Line {i + 1} is not a KEY=VALUE pair.", "IMPORT_INVALID_LINE");

            var key = line[..eq].Trim();
            if (!EnvKeyRegex().IsMatch(key))
                throw new ValidationException($"Line {i + 1}: '{key}' is not a valid variable name.", "IMPORT_INVALID_KEY");

            var value = ParseEnvValue(line[(eq + 1)..].TrimStart(), i + 1);
            // .env input never marks a variable secret; DetectSecrets decides that by key name.
            Add(result, order, new ParsedVariable(key, value, false, pendingDescription));
            pendingDescription = null;
        }

        // Each key sits where its last occurrence was, with that occurrence's spelling.
        return order.Select(k => result[k]).ToList();
    }

    public IReadOnlyList<ParsedVariable> ParseJson(string content)
    {
        JsonDocument doc;
        try
        {
            doc = JsonDocument.Parse(content);
        }
        catch (JsonException ex)
        {
            throw new ValidationException($"Invalid JSON content: {ex.Message}", "IMPORT_INVALID_JSON");
        }

        // Only strings leave this block, so nothing refers to the document after it is disposed.
        using (doc)
        {
            var result = new Dictionary<string, ParsedVariable>(StringComparer.OrdinalIgnoreCase);
            var order = new List<string>();
            var root = doc.RootElement;

            if (root.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in root.EnumerateArray())
                {
                    if (item.ValueKind != JsonValueKind.Object)
                        throw new ValidationException("Each JSON array item must be an object with a key.", "IMPORT_INVALID_JSON");

                    // A key that is not a JSON string, such as a number, counts as missing.
                    var key = GetProperty(item, "key") is { ValueKind: JsonValueKind.String } k ? k.GetString()!.Trim() : null;
                    if (string.IsNullOrEmpty(key))
                        throw new ValidationException("A JSON array item has no key.", "IMPORT_INVALID_KEY");

                    // A missing value becomes an empty string, and an object or array value is
                    // rejected by ScalarToString.
                    var value = GetProperty(item, "value") is { } v ? ScalarToString(v, key) : string.Empty;
                    // Only the JSON literal true marks a secret; the string "true" does not.
                    var isSecret = GetProperty(item, "isSecret") is { ValueKind: JsonValueKind.True };
                    var description = GetProperty(item, "description") is { ValueKind: JsonValueKind.String } d ? d.GetString() : null;
                    Add(result, order, new ParsedVariable(key, value, isSecret, description));
                }
            }
            else if (root.ValueKind == JsonValueKind.Object)
            {
                foreach (var prop in root.EnumerateObject())
                {
                    // Neither JSON form checks keys against EnvKeyRegex, unlike ParseEnv.
                    var key = prop.Name.Trim();
                    if (key.Length == 0)
                        throw new ValidationException("A JSON property has an empty name.", "IMPORT_INVALID_KEY");
                    Add(result, order, new ParsedVariable(key, ScalarToString(prop.Value, key), false, null));
                }
            }
            else
            {
                throw new ValidationException("JSON content must be an object or an array.", "IMPORT_INVALID_JSON");
            }

            return order.Select(k => result[k]).ToList();
        }
    }

    public IReadOnlyList<string> DetectSecrets(IReadOnlyList<ParsedVariable> variables)
    {
        return variables
            .Where(v => v.IsSecret || LooksLikeSecretKey(v.Key))
            .Select(v => v.Key)
            .ToList();
    }

    private static bool LooksLikeSecretKey(string key)
    {
        // For example, db.password becomes DB_PASSWORD and matches "PASSWORD". Markers match
        // anywhere in the key.
        var normalized = key.ToUpperInvariant().Replace('-', '_').Replace('.', '_');
        return SecretKeyMarkers.Any(normalized.Contains);
    }

    private static void Add(Dictionary<string, ParsedVariable> result, List<string> order, ParsedVariable variable)
    {
        // Removing and re-adding moves a repeated key to the end and keeps the last spelling.
        if (result.Remove(variable.Key, out var previous))
            order.Remove(previous.Key);
        result[variable.Key] = variable;
        order.Add(variable.Key);
    }

    private static JsonElement? GetProperty(JsonElement obj, string name)
    {
        foreach (var prop in obj.EnumerateObject())
        {
            // Property names match ignoring case; when a name repeats, the first one wins.
            if (string.Equals(prop.Name, name, StringComparison.OrdinalIgnoreCase))
                return prop.Value;
        }
        return null;
    }

    private static string ScalarToString(JsonElement value, string key) => value.ValueKind switch
    {
        JsonValueKind.String => value.GetString()!,
        JsonValueKind.Number => value.GetRawText(),
        JsonValueKind.True => "true",
        JsonValueKind.False => "false",
        JsonValueKind.Null => string.Empty,
        _ => throw new ValidationException($"The value of '{key}' must be a string, number, boolean or null.", "IMPORT_INVALID_VALUE")
    };

    /// <summary>
    /// Double-quoted values take backslash escapes, single-quoted ones are literal, and an
    /// unquoted value ends at a " #" comment.
    /// </summary>
    private static string ParseEnvValue(string raw, int lineNumber)
    {
        if (raw.Length == 0)
            return string.Empty;

        var quote = raw[0];
        if (quote is '"' or '\'')
        {
            var sb = new StringBuilder();
            for (var i = 1; i < raw.Length; i++)
            {
                var c = raw[i];
                // Anything after the closing quote is ignored, including a comment.
                if (c == quote)
                    return sb.ToString();
                // \n, \r and \t become control characters, and any other escaped character is kept
                // as itself. So \" gives " and \\ gives \.
                if (quote == '"' && c == '\\' && i + 1 < raw.Length)
                {
                    var next = raw[++i];
                    sb.Append(next switch { 'n' => '\n', 'r' => '\r', 't' => '\t', _ => next });
                    continue;
                }
                sb.Append(c);
            }
            throw new ValidationException($"Line {lineNumber} has an unterminated quoted value.", "IMPORT_INVALID_LINE");
        }

        // A comment needs a space before '#', so a#b stays whole.
        var comment = raw.IndexOf(" #", StringComparison.Ordinal);
        return (comment >= 0 ? raw[..comment] : raw).Trim();
    }

    /// <summary>
    /// A key starts with a letter or underscore, followed by letters, digits, '_', '.' or '-'. For
    /// example, 1KEY is rejected.
    /// </summary>
    [GeneratedRegex(@"^[A-Za-z_][A-Za-z0-9_.\-]*$")]
    private static partial Regex EnvKeyRegex();
}
