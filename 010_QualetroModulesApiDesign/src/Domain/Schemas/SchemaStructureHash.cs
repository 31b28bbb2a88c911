using System.Text.Json;
using Qualetro.Shared.Security;

namespace Qualetro.Modules.ApiDesign.Domain.Schemas;

// Presentation-invariant derivations of a schema's body: a structural hash and the top-level
// property count. Used only to SURFACE noise metadata to the user, never as a persistence gate.
public static class SchemaStructureHash
{
    // The canonicalization era tag stamped (as `v1:`) on EVERY hash. Versioning the hash
    // lets the field evolve without invalidating history.
    public const string Version = "v1";

    /// Canonical <c>v1:&lt;sha256hex&gt;</c> of the body: presentation keys (description/title/example/
    /// examples/externalDocs) removed, declared object member order ignored, set-like arrays (required/enum)
    /// sorted. Unparseable or blank input → empty string.
    public static string Compute(string? jsonSchema)
    {
        var canonical = Canonicalize(jsonSchema);
        // The version tag prefixes the digest, so hashes from a different canonicalization never
        // compare equal.
        return canonical is null ? string.Empty : Version + ":" + Hashing.Sha256HexLower(canonical);
    }

    /// Declared member count of the body's top-level "properties". Unparseable/blank input → 0.
    public static int CountTopLevelProperties(string? jsonSchema)
    {
        if (string.IsNullOrWhiteSpace(jsonSchema))
        {
            return 0;
        }

        try
        {
            using var document = JsonDocument.Parse(jsonSchema);
            var root = document.RootElement;
            // A "properties" value that is not an object counts as 0 rather than throwing.
            return root.ValueKind == JsonValueKind.Object
                   && root.TryGetProperty("properties", out var props)
                   && props.ValueKind == JsonValueKind.Object
                ? props.EnumerateObject().Count()
                : 0;
        }
        catch (JsonException)
        {
            return 0;
        }
    }

    private static string? Canonicalize(string? jsonSchema)
    {
        if (string.IsNullOrWhiteSpace(jsonSchema))
        {
            return null;
        }

        try
        {
            using var document = JsonDocument.Parse(jsonSchema);
            var builder = new System.Text.StringBuilder();
            // The output is a compact JSON-like string, so two bodies that differ only in
            // whitespace hash identically.
            WriteSchema(document.RootElement, builder);
            return builder.ToString();
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// Keywords whose subschema-valued children are NAME → subschema maps: keys are user-chosen names,
    /// so their declaration order carries no structural meaning (JSON Schema 2020-12).
    private static readonly HashSet<string> NameMapKeys = new(StringComparer.Ordinal)
    {
        "properties", "patternProperties", "$defs", "definitions", "dependentSchemas", "mapping"
    };

    /// Array-valued keywords whose ORDER carries no meaning — only their SET does: required
    /// names and enum values/members. Composition arrays (allOf/oneOf/anyOf etc.) stay positional.
    private static readonly HashSet<string> SetArrayKeys = new(StringComparer.Ordinal)
    {
        "required", "enum"
    };

    /// Presentation-only keywords, removed entirely — description edits are not structural.
    private static readonly HashSet<string> DocKeys = new(StringComparer.Ordinal)
    {
        "description", "title", "example", "examples", "externalDocs"
    };

    private static void WriteSchema(JsonElement element, System.Text.StringBuilder builder)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
                WriteSchemaObject(element, builder);
                break;

            case JsonValueKind.Array:
                // Composition arrays are positional — member order changes branch priority.
                WriteOrderedArray(element, builder, WriteSchema);
                break;

            default:
                WriteScalar(element, builder);
                break;
        }
    }

    private static void WriteSchemaObject(JsonElement element, System.Text.StringBuilder builder)
    {
        // Members sorted by name (ordinal) via a SortedDictionary — deterministic by construction.
        var members = new SortedDictionary<string, string>(StringComparer.Ordinal);
        foreach (var property in element.EnumerateObject())
        {
            // Doc keys are dropped at every nesting level, including inside property subschemas.
            if (DocKeys.Contains(property.Name))
            {
                continue;
            }

            var memberBuilder = new System.Text.StringBuilder();
            // A user property literally named "description" is a map key here, not a keyword, so
            // it is kept.
            if (NameMapKeys.Contains(property.Name))
            {
                // Name-keyed subschema maps: sort the USER NAMES; singular "mapping" values are
                // refs, not schemas — scalar path.
                WriteNameMap(property.Value, memberBuilder);
            }
            else if (SetArrayKeys.Contains(property.Name) && property.Value.ValueKind == JsonValueKind.Array)
            {
                // Set-like arrays: order is presentation; the set is structure.
                WriteSortedArray(property.Value, memberBuilder);
            }
            else
            {
                WriteSchema(property.Value, memberBuilder);
            }

            // JSON with duplicate names keeps the last occurrence, so a repeated key counts once.
            members[property.Name] = memberBuilder.ToString();
        }

        WriteMembers(members, builder);
    }

    private static void WriteNameMap(JsonElement element, System.Text.StringBuilder builder)
    {
        // A non-object map value, such as a malformed "properties", is written as-is instead of
        // failing.
        if (element.ValueKind != JsonValueKind.Object)
        {
            WriteSchema(element, builder);
            return;
        }

        var members = new SortedDictionary<string, string>(StringComparer.Ordinal);
        foreach (var property in element.EnumerateObject())
        {
            var memberBuilder = new System.Text.StringBuilder();
            WriteSchema(property.Value, memberBuilder); // the names are only sorted; the values are schemas
            members[property.Name] = memberBuilder.ToString();
        }

        WriteMembers(members, builder);
    }

    private static void WriteMembers(SortedDictionary<string, string> members, System.Text.StringBuilder builder)
    {
        builder.Append('{');
        var first = true;
        foreach (var (name, value) in members)
        {
            if (!first) builder.Append(',');
            first = false;

            builder.Append('"');
            // Names are re-encoded, so a name holding quotes or control characters cannot break
            // the output framing.
            builder.Append(JsonEncodedText.Encode(name).ToString());
            builder.Append("\":");
            builder.Append(value);
        }

        builder.Append('}');
    }

    private static void WriteOrderedArray(JsonElement element, System.Text.StringBuilder builder, Action<JsonElement, System.Text.StringBuilder> writeItem)
    {
        builder.Append('[');
        var first = true;
        foreach (var item in element.EnumerateArray())
        {
            if (!first)
            {
                builder.Append(',');
            }

            first = false;
            writeItem(item, builder);
        }

        builder.Append(']');
    }

    private static void WriteSortedArray(JsonElement element, System.Text.StringBuilder builder)
    {
        var items = new List<string>();
        foreach (var item in element.EnumerateArray())
        {
            var itemBuilder = new System.Text.StringBuilder();
            // Each item is canonicalized before sorting, so equal enum objects with reordered
            // members sort identically.
            WriteSchema(item, itemBuilder);
            items.Add(itemBuilder.ToString());
        }

        // Ordinal sort is culture-independent, which keeps the hash stable across machines.
        items.Sort(StringComparer.Ordinal);
        builder.Append('[');
        for (var i = 0; i < items.Count; i++)
        {
            if (i > 0) builder.Append(',');
            builder.Append(items[i]);
        }

        builder.Append(']');
    }

    /// <summary>
    /// Normalizes number rendering: integral values first, then round-trip doubles ("40.0" → "40").
    /// Strings, booleans, nulls and non-numeric tokens keep their exact source text.
    /// </summary>
    private static void WriteScalar(JsonElement element, System.Text.StringBuilder builder)
    {
        if (element.ValueKind == JsonValueKind.Number)
        {
            // Int64 is tried first, so 40 and 40.0 both render "40" and hash alike.
            if (element.TryGetInt64(out var integral))
            {
                builder.Append(integral.ToString(System.Globalization.CultureInfo.InvariantCulture));
                return;
            }

            if (element.TryGetDouble(out var real))
            {
                // Numbers beyond the double range fail TryGetDouble and keep their raw text.
                builder.Append(real.ToString("R", System.Globalization.CultureInfo.InvariantCulture)); // round-trip repr
                return;
            }
        }

        builder.Append(element.GetRawText());
    }
}
