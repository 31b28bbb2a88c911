using System.Text.RegularExpressions;

namespace Qualetro.Modules.ApiDesign.Domain.Schemas;

// Display-only prettification of a stored schema name; never persisted.
//
// Plain dotted names show their last dot-segment ("Org.Repo.AddPet" → "AddPet"). .NET-generic CLR
// names ("System.Collections.Generic.List`1[[System.String]]") collapse to "ListOfString"; several
// arguments are joined with "And" ("DictionaryOfStringAndPet"). Several schemas may share the same
// display name.
public static partial class SchemaDisplayName
{
    /// <summary>
    /// The display label shown for a schema NAME: <see cref="LastDotSegment"/> for a plain dotted
    /// name, and a recursive prettification of a .NET-generic CLR name → "ListOfString" /
    /// "DictionaryOfStringAndPet". Display-only.
    /// </summary>
    public static string ShortFormOf(string name) => IsGenericClrName(name)
        ? ShortenGenericClrName(name)
        : LastDotSegment(name);

    /// <summary>
    /// The trimmed name's last `.`-segment; the whole trimmed name when it has no dot or ends in one.
    /// </summary>
    public static string LastDotSegment(string name)
    {
        var s = name.Trim();
        var dot = s.LastIndexOf('.');
        // With "Org.Repo." the dot is last, so the whole "Org.Repo." is returned rather than an
        // empty label.
        return dot < 0 || dot == s.Length - 1 ? s : s[(dot + 1)..];
    }

    /// <summary>
    /// True when <paramref name="name"/> carries a `` `N`` arity marker or a bracket, e.g.
    /// "System.Collections.Generic.List`1[[System.String]]".
    /// </summary>
    public static bool IsGenericClrName(string name)
        => name.Contains('`') || name.Contains('[');

    /// <summary>
    /// Recursively renders a .NET-generic CLR name — the open type's last dot-segment, "Of", then each
    /// top-level argument joined with "And", each in turn prettified (a nested generic argument
    /// recurses, a plain one takes its last dot-segment):
    /// "System.Collections.Generic.List`1[[System.String]]" → "ListOfString",
    /// "System.Collections.Generic.Dictionary`2[[System.String],[MyApi.Models.Pet]]" →
    /// "DictionaryOfStringAndPet", "System.Collections.Generic.List`1[[…Pet, MyApi.Models]]" →
    /// "ListOfPet" (assembly attributes after the argument's type name are dropped).
    /// Malformed brackets or unclosed arguments → returned UNCHANGED (the raw name).
    /// </summary>
    public static string ShortenGenericClrName(string name)
    {
        // Group 1 excludes backticks and brackets, so only the outermost open type is captured;
        // the greedy group 2 runs to the final ']' and keeps every argument bracket.
        var match = GenericClrNameRegex().Match(name.Trim());
        if (!match.Success) return name; // no `N[…] shape — not a generic CLR name; display as-is
        var open = LastDotSegment(match.Groups[1].Value); // "System.Collections.Generic.List" → "List"

        var args = match.Groups[2].Value;
        var argStarts = new List<string>(); // each argument's bracket-contents, raw ("System.String", "Pet, MyApi…")
        var depth = 0;
        // A value of -1 is never sliced, because a ']' that reaches depth 0 needs an earlier '['
        // at depth 0, and a stray ']' drives depth negative first.
        var argStart = -1;
        for (var i = 0; i < args.Length; i++)
        {
            switch (args[i])
            {
                case '[':
                    // Only depth-0 openers start an argument, so a nested generic's brackets stay
                    // inside its parent's raw text.
                    if (depth == 0) argStart = i + 1;
                    depth++;
                    break;
                case ']':
                    depth--;
                    // The depth==0 check runs before the depth<0 check, so a stray closer returns
                    // the raw name without slicing.
                    if (depth == 0) argStarts.Add(args[argStart..i]);
                    if (depth < 0) return name; // unbalanced — a stray closer before the first opener
                    break;
            }
        }
        // A bare "List`1[]" yields no arguments and is shown raw rather than as "ListOf".
        if (argStarts.Count == 0 || depth != 0) return name; // no arguments / unclosed — not renderable

        var rendered = new List<string>(argStarts.Count);
        foreach (var raw in argStarts)
        {
            // A CLR assembly-qualified argument carries its type name first, then an assembly suffix
            // after a top-level ',' — ", System.Private.CoreLib". A nested generic's commas are inside
            // its own [ ], so depth==0 holds only the assembly-suffix comma.
            var contentEnd = raw.Length;
            var innerDepth = 0;
            for (var i = 0; i < raw.Length; i++)
            {
                if (raw[i] == '[') innerDepth++;
                else if (raw[i] == ']') innerDepth--;
                else if (raw[i] == ',' && innerDepth == 0)
                {
                    // For "Pet, MyApi.Models" this stops at index 3, so only "Pet" is kept.
                    contentEnd = i;
                    break;
                }
            }
            var argName = raw[..contentEnd].Trim();
            // A failed nested render comes back as the raw name with its marker, which the check
            // below catches.
            rendered.Add(IsGenericClrName(argName) ? ShortenGenericClrName(argName) : LastDotSegment(argName));
        }
        // Any unrenderable argument rejects the whole name, so a partly prettified label is never
        // shown.
        if (rendered.Exists(leaf => leaf.Contains('`') || leaf.Contains('[')))
            return name; // a recursive render left a `N[ marker — malformed input

        return $"{open}Of{string.Join("And", rendered)}";
    }

    /// <summary>
    /// "System.Collections.Generic.List`1[[System.String]]" → open "System.Collections.Generic.List",
    /// args "[System.String]" / "[k…],[v…]".
    /// </summary>
    [GeneratedRegex(@"^([^`\[]+)`\d+\[(.*)\]$")]
    private static partial Regex GenericClrNameRegex();
}
