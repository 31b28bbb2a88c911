/*
 * Picks, from a list of stored schemas, the one that best matches an inline JSON schema.
 * FindBestMatch first compares texts rewritten by NormalizeJson, which sorts object keys ordinally
 * at every depth, and returns the first candidate whose text is identical with a score of 1.0.
 * Otherwise it scores each candidate with CalculateStructuralSimilarity, a weighted sum of type,
 * property-name and property-type agreement that tops out at 1.0, and keeps the highest score at
 * or above the threshold. The class holds no state, so calls do not affect each other.
 */
using System.Text.Json;
using Qualetro.Modules.ApiDesign.Domain.Entities;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Services;

/// <summary>
/// Service for finding matching schema definitions by content comparison.
/// </summary>
public class SchemaMatchingService : ISchemaMatchingService
{
    /// <inheritdoc />
    public SchemaMatchResult? FindBestMatch(
        string inlineSchemaJson,
        IReadOnlyList<Schema> candidateSchemas,
        double minimumSimilarity = 0.85)
    {
        // Blank inline input, or a null or empty candidate list, gives no match rather than an
        // exception.
        if (string.IsNullOrWhiteSpace(inlineSchemaJson))
            return null;

        if (candidateSchemas == null || candidateSchemas.Count == 0)
            return null;

        // Normalize the inline schema for comparison
        var normalizedInline = NormalizeJson(inlineSchemaJson);
        // Inline text that is not valid JSON can match nothing, so the search stops here.
        if (normalizedInline == null)
            return null;

        SchemaMatchResult? bestMatch = null;

        foreach (var candidate in candidateSchemas)
        {
            var normalizedCandidate = NormalizeJson(candidate.JsonSchema);
            // A candidate with blank or unparseable JsonSchema is skipped, not scored.
            if (normalizedCandidate == null)
                continue;

            // Check for exact match first (faster)
            if (normalizedInline == normalizedCandidate)
            {
                // Returns at once, so an exact match wins even over an earlier structural match.
                // Normalizing only reorders keys and drops whitespace between tokens, so reordered
                // arrays or numbers written differently (1 vs 1.0) are not exact.
                return new SchemaMatchResult(candidate, 1.0, "Exact match");
            }

            // Calculate structural similarity
            var similarity = CalculateStructuralSimilarity(inlineSchemaJson, candidate.JsonSchema);

            if (similarity >= minimumSimilarity)
            {
                // Strictly greater, so on a tie the earlier candidate is kept.
                if (bestMatch == null || similarity > bestMatch.SimilarityScore)
                {
                    bestMatch = new SchemaMatchResult(candidate, similarity, $"Structural match ({similarity:P0})");
                }
            }
        }

        return bestMatch;
    }

    /// <summary>
    /// Normalizes JSON by ordering properties alphabetically (recursively) for consistent comparison.
    /// </summary>
    private static string? NormalizeJson(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return null;

        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            return NormalizeElement(root);
        }
        catch
        {
            return null;
        }
    }

    private static string NormalizeElement(JsonElement element)
    {
        return element.ValueKind switch
        {
            JsonValueKind.Object => NormalizeObject(element),
            JsonValueKind.Array => NormalizeArray(element),
            _ => element.GetRawText()
        };
    }

    private static string NormalizeObject(JsonElement element)
    {
        // Ordinal and case-sensitive: 'Id' and 'id' stay distinct here, even though the similarity
        // scoring ignores case.
        var properties = element.EnumerateObject()
            .OrderBy(p => p.Name, StringComparer.Ordinal)
            .Select(p => $"\"{p.Name}\":{NormalizeElement(p.Value)}");

        return "{" + string.Join(",", properties) + "}";
    }

    private static string NormalizeArray(JsonElement element)
    {
        var items = element.EnumerateArray()
            .Select(NormalizeElement);

        return "[" + string.Join(",", items) + "]";
    }

    /// <summary>
    /// Calculates structural similarity between two schemas.
    /// </summary>
    private static double CalculateStructuralSimilarity(string schema1Json, string schema2Json)
    {
        try
        {
            using var doc1 = JsonDocument.Parse(schema1Json);
            using var doc2 = JsonDocument.Parse(schema2Json);

            var root1 = doc1.RootElement;
            var root2 = doc2.RootElement;

            // Weights are 0.2 for type, 0.4 for property names and 0.4 for property types.
            // Example: integer id and string name against the same plus string email gives 0.2 +
            // 0.4*(2/3) + 0.4*(2/2) ≈ 0.867, above the default 0.85.
            double score = 0;

            // Compare type
            var type1 = GetJsonProperty(root1, "type");
            var type2 = GetJsonProperty(root2, "type");
            if (type1 != null && type2 != null && type1 == type2)
                score += 0.2;

            // Compare property names
            var props1 = GetPropertyNames(root1);
            var props2 = GetPropertyNames(root2);

            // Name overlap is shared names over all distinct names, ignoring case. Two schemas
            // with no properties at all get the full 0.4.
            if (props1.Count > 0 || props2.Count > 0)
            {
                var sharedProps = props1.Intersect(props2, StringComparer.OrdinalIgnoreCase).Count();
                var allProps = props1.Union(props2, StringComparer.OrdinalIgnoreCase).Count();
                var propScore = allProps > 0 ? (double)sharedProps / allProps : 0;
                score += 0.4 * propScore;
            }
            else if (props1.Count == 0 && props2.Count == 0)
            {
                score += 0.4; // Both have no properties
            }

            // Compare property types
            var propTypes1 = GetPropertyTypes(root1);
            var propTypes2 = GetPropertyTypes(root2);

            // Types are compared only for names both sides share. A property with neither 'type'
            // nor '$ref' maps to null, and two nulls count as matching. With no shared names this
            // part adds nothing.
            if (propTypes1.Count > 0 || propTypes2.Count > 0)
            {
                var sharedKeys = propTypes1.Keys.Intersect(propTypes2.Keys, StringComparer.OrdinalIgnoreCase).ToList();
                if (sharedKeys.Count > 0)
                {
                    var matchingTypes = sharedKeys.Count(p =>
                        string.Equals(propTypes1.GetValueOrDefault(p), propTypes2.GetValueOrDefault(p), StringComparison.OrdinalIgnoreCase));
                    var typeScore = (double)matchingTypes / sharedKeys.Count;
                    score += 0.4 * typeScore;
                }
                else if (propTypes1.Count == 0 && propTypes2.Count == 0)
                {
                    score += 0.4;
                }
            }
            else
            {
                score += 0.4; // Both have no properties with types
            }

            return score;
        }
        catch
        {
            // TryGetProperty throws when the element is not an object, so an array or scalar root,
            // or a property whose value is a boolean schema, ends up here with a score of 0.
            return 0;
        }
    }

    private static string? GetJsonProperty(JsonElement element, string propertyName)
    {
        if (element.TryGetProperty(propertyName, out var prop))
        {
            // A string is compared by its value, anything else (such as a type array) by its raw
            // text, so spacing inside it matters.
            return prop.ValueKind == JsonValueKind.String ? prop.GetString() : prop.GetRawText();
        }
        return null;
    }

    private static HashSet<string> GetPropertyNames(JsonElement schema)
    {
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        if (schema.TryGetProperty("properties", out var properties) && properties.ValueKind == JsonValueKind.Object)
        {
            foreach (var prop in properties.EnumerateObject())
            {
                names.Add(prop.Name);
            }
        }

        return names;
    }

    private static Dictionary<string, string?> GetPropertyTypes(JsonElement schema)
    {
        var types = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);

        if (schema.TryGetProperty("properties", out var properties) && properties.ValueKind == JsonValueKind.Object)
        {
            foreach (var prop in properties.EnumerateObject())
            {
                string? type = null;
                var propValue = prop.Value;

                if (propValue.TryGetProperty("type", out var typeProp))
                {
                    type = typeProp.ValueKind == JsonValueKind.String ? typeProp.GetString() : typeProp.GetRawText();
                }
                else if (prop.Value.TryGetProperty("$ref", out _))
                {
                    // Every $ref property gets the same marker, so two refs match whatever they
                    // point to.
                    type = "$ref";
                }

                types[prop.Name] = type;
            }
        }

        return types;
    }
}
