/*
 * Rewrites an OpenAPI 3.0 document as 3.1 text, either by parsing JSON into a node tree or by
 * editing YAML line by line with regular expressions. Both paths set the openapi version to 3.1.0
 * when it is a 3.0 version. They turn "nullable: true" next to a single type into a type list
 * ending in "null", and turn boolean exclusiveMinimum/exclusiveMaximum into numeric ones taken
 * from minimum/maximum. The YAML path runs the version, nullable and exclusive passes in that
 * order, and IsInSameBlock keeps each pairing inside one mapping.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Qualetro.Modules.ApiDesign.Domain.Enums;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Services;

/// <summary>
/// Converts OpenAPI 3.0 specifications to OpenAPI 3.1 format.
/// The main change is in nullable handling:
/// - OpenAPI 3.0: nullable: true
/// - OpenAPI 3.1: type: ['string', 'null']
/// </summary>
public class OpenApiVersionConverter : IOpenApiVersionConverter
{
    /// <summary>
    /// Every format other than Json is treated as YAML.
    /// </summary>
    public string ConvertFrom30To31(string content, SpecificationFormat format)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(content);

        if (format == SpecificationFormat.Json)
            return ConvertJsonFrom30To31(content);
        else
            return ConvertYamlFrom30To31(content);
    }

    private static string ConvertYamlFrom30To31(string content)
    {
        // Use regex-based approach to preserve original YAML structure and increase version.
        // Matches: openapi: 3.0.x, openapi: '3.0.x', openapi: "3.0.x", etc.
        var versionReplacedContent = Regex.Replace(content, @"^(\s*openapi:\s*)['""]?3\.0\.\d+['""]?", "${1}'3.1.0'", RegexOptions.Multiline);
        // The nullable pass runs first. Its rewritten type entries contain embedded newlines, and
        // the exclusive pass then splits them into separate lines.
        var nullableConvertedContent = ConvertNullableToTypeArraysYaml(versionReplacedContent);
        return ConvertExclusiveMinMaxYaml(nullableConvertedContent);
    }

    private static string ConvertNullableToTypeArraysYaml(string content)
    {
        // Splits on line feeds only and strips '\r' from each line, so CRLF input comes back with
        // LF endings.
        var lines = content.Split('\n').ToList();
        var resultLines = new List<string>();
        // Dropped lines are only recorded here and removed in a second loop, so indices into lines
        // stay valid while neighbours are rewritten.
        var linesToSkip = new HashSet<int>();

        for (var i = 0; i < lines.Count; i++)
        {
            var line = lines[i].TrimEnd('\r'); // Handle Windows line endings
            // Only a bare "nullable: true" matches; false, quoted values or a trailing comment
            // leave the line unchanged.
            var nullableMatch = Regex.Match(line, @"^(\s*)nullable:\s*true\s*$");

            if (nullableMatch.Success)
            {
                // The type line must have exactly this indent. The search covers up to 10 lines
                // above and 9 below, and the earliest match in that window wins.
                var indent = nullableMatch.Groups[1].Value;
                // Look at nearby lines for the type declaration
                for (var j = Math.Max(0, i - 10); j < Math.Min(lines.Count, i + 10); j++)
                {
                    if (j == i)
                        continue;
                    var otherLine = lines[j].TrimEnd('\r');
                    // The type must be one token such as "string" or "'string'". Flow lists with
                    // spaces or block lists are not matched.
                    var typeMatch = Regex.Match(otherLine, @"^(\s*)type:\s*(\S+)\s*$");
                    if (typeMatch.Success && typeMatch.Groups[1].Value == indent && IsInSameBlock(lines, j, i, indent.Length))
                    {
                        var currentType = typeMatch.Groups[2].Value.Trim('\'', '"');
                        linesToSkip.Add(i); // Skip the 'nullable: true' line
                        // Example: with indent "    " and "type: 'string'", this becomes "
                        // type:", "      - string", "      - \"null\"" as one element holding two
                        // newlines.
                        lines[j] = $"{indent}type:\n{indent}  - {currentType}\n{indent}  - \"null\"";
                        break;
                    }
                }
            }
        }

        for (var i = 0; i < lines.Count; i++)
        {
            if (!linesToSkip.Contains(i))
            {
                resultLines.Add(lines[i].TrimEnd('\r'));
            }
        }

        return string.Join("\n", resultLines);
    }

    private static string ConvertExclusiveMinMaxYaml(string content)
    {
        var lines = content.Split('\n').ToList();
        var resultLines = new List<string>();
        var linesToSkip = new HashSet<int>();

        for (var i = 0; i < lines.Count; i++)
        {
            var line = lines[i].TrimEnd('\r');
            // The kept line is the exclusive keyword, and the minimum/maximum line is dropped,
            // which is the reverse of the nullable pass.
            var exclMatch = Regex.Match(line, @"^(\s*)(exclusiveMinimum|exclusiveMaximum):\s*true\s*$");
            if (exclMatch.Success)
            {
                var indent = exclMatch.Groups[1].Value;
                var prop = exclMatch.Groups[2].Value;
                var valueProp = prop == "exclusiveMinimum" ? "minimum" : "maximum";

                for (var j = Math.Max(0, i - 10); j < Math.Min(lines.Count, i + 10); j++)
                {
                    if (j == i)
                        continue;
                    var otherLine = lines[j].TrimEnd('\r');
                    var valueMatch = Regex.Match(otherLine, @"^(\s*)" + Regex.Escape(valueProp) + @":\s*(\S+)\s*$");
                    if (valueMatch.Success && valueMatch.Groups[1].Value == indent && IsInSameBlock(lines, j, i, indent.Length))
                    {
                        var val = valueMatch.Groups[2].Value;
                        // Example: "exclusiveMinimum: true" near "minimum: 5" becomes
                        // "exclusiveMinimum: 5", and the minimum line is skipped.
                        lines[i] = $"{indent}{prop}: {val}";
                        linesToSkip.Add(j);
                        break;
                    }
                }
            }
        }

        for (var i = 0; i < lines.Count; i++)
        {
            if (!linesToSkip.Contains(i))
            {
                resultLines.Add(lines[i].TrimEnd('\r'));
            }
        }

        return string.Join("\n", resultLines);
    }

    private static bool IsInSameBlock(List<string> lines, int a, int b, int indentLength)
    {
        // Checks only the lines strictly between a and b, so adjacent lines are always in the same
        // block. Blank lines and '#' comments are ignored.
        for (var k = Math.Min(a, b) + 1; k < Math.Max(a, b); k++)
        {
            var text = lines[k].TrimEnd('\r');
            var trimmed = text.TrimStart();
            // A line indented less than the pair means their mapping closed between them.
            if (trimmed.Length > 0 && !trimmed.StartsWith('#') && text.Length - trimmed.Length < indentLength)
                return false;
        }
        return true;
    }

    private static string ConvertJsonFrom30To31(string content)
    {
        JsonObject? document;
        var options = new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip };
        // Invalid JSON makes Parse throw, and a root that is not an object gives null.
        document = JsonNode.Parse(content, null, options) as JsonObject;

        // Non-object roots are returned unchanged rather than rewritten.
        if (document is null)
            return content;

        if (document.ContainsKey("openapi") && document["openapi"]?.GetValue<string>() is { } v && v.StartsWith("3.0"))
            document["openapi"] = "3.1.0";

        TransformJsonSchemas(document);
        // Output is re-serialized indented, so the original layout and any skipped comments are
        // not kept.
        return document.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
    }

    /// <summary>
    /// Walks every object and array in the document, not just schema locations, so any object with
    /// these keys is rewritten.
    /// </summary>
    private static void TransformJsonSchemas(JsonNode node)
    {
        if (node is JsonObject obj)
        {
            // Convert nullable: true + type: "string" → type: ["string", "null"]
            if (obj.ContainsKey("nullable") && obj.ContainsKey("type"))
            {
                // Only a JSON boolean true counts; the string "true" leaves the object unchanged.
                var nullable = (obj["nullable"] as JsonValue)?.TryGetValue<bool>(out var n) == true && n;
                var currentType = obj["type"]?.GetValue<string>();
                if (nullable && currentType != null)
                {
                    obj.Remove("nullable");
                    obj.Remove("type");
                    // Removing and re-adding moves type to the end of the object's property order.
                    obj["type"] = new JsonArray(JsonValue.Create(currentType), JsonValue.Create("null"));
                }
            }

            // Convert exclusiveMinimum/Maximum true + minimum/maximum -> exclusiveMin/Max: number
            if (obj.ContainsKey("exclusiveMinimum") && obj.ContainsKey("minimum"))
            {
                var exclMin = (obj["exclusiveMinimum"] as JsonValue)?.TryGetValue<bool>(out var m) == true && m;
                if (exclMin)
                {
                    // Cloning gives a node with no parent, since a JsonNode may belong to only one
                    // parent at a time.
                    var val = obj["minimum"]!.DeepClone();
                    obj.Remove("exclusiveMinimum");
                    obj.Remove("minimum");
                    obj["exclusiveMinimum"] = val;
                }
            }
            // Runs independently of the minimum block, so one object can have both bounds
            // converted.
            if (obj.ContainsKey("exclusiveMaximum") && obj.ContainsKey("maximum"))
            {
                var exclMax = (obj["exclusiveMaximum"] as JsonValue)?.TryGetValue<bool>(out var m) == true && m;
                if (exclMax)
                {
                    var val = obj["maximum"]!.DeepClone();
                    obj.Remove("exclusiveMaximum");
                    obj.Remove("maximum");
                    obj["exclusiveMaximum"] = val;
                }
            }

            // Recurse into all properties
            foreach (var kvp in obj.ToList())
            {
                // Children are visited after this object's own rewrite, so a new type array is
                // walked too and left unchanged.
                if (kvp.Value is not null)
                    TransformJsonSchemas(kvp.Value);
            }
        }
        else if (node is JsonArray arr)
        {
            // Null items are skipped. Primitive values match neither branch and are left as they
            // are.
            foreach (var item in arr)
            {
                if (item is not null)
                    TransformJsonSchemas(item);
            }
        }
    }
}
