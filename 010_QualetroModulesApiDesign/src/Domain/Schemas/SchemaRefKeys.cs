namespace Qualetro.Modules.ApiDesign.Domain.Schemas;

// Enumerates the lookup keys under which a named schema may be referenced — an in-memory match.
// "Contained" intentionally counts (a field of Pet references Pet → Pet cannot delete or restructure).
public static class SchemaRefKeys
{
    /// <summary>The local-ref path prefix the suffix is derived from ("#/components/schemas/" + suffix).</summary>
    public const string LocalPrefix = "#/components/schemas/";

    /// <summary>
    /// The lookup keys for a NAMED schema: its own FULL name first, then the refPath's SUFFIX only when
    /// it differs. Compared ordinally.
    /// </summary>
    public static IReadOnlyList<string> For(string name, string refPath)
    {
        // A refPath without the local prefix, or one that is exactly the prefix, adds no suffix
        // key.
        var suffix = SuffixOf(refPath);
        // When the suffix equals the name, a single key is returned, so callers never match the
        // same ref twice.
        if (suffix is null || string.Equals(suffix, name, StringComparison.Ordinal)) return [name];
        // For name "Pet" and "#/components/schemas/PetV2", the result is ["Pet", "PetV2"].
        return [name, suffix]; // the full name takes precedence
    }

    /// <summary>The suffix of a canonical local-ref path, or null when the path is not one.</summary>
    public static string? SuffixOf(string? refPath)
        => refPath is not null && refPath.StartsWith(LocalPrefix, StringComparison.Ordinal) && refPath.Length > LocalPrefix.Length
            ? refPath[LocalPrefix.Length..]
            : null;

    /// <summary>The needle a ref carrying <paramref name="key"/> contains: LocalPrefix + key + the JSON quote that closes its "$ref" value.</summary>
    public static string Needle(string key) => LocalPrefix + key + "\"";
}
