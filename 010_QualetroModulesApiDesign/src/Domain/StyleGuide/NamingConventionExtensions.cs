/*
 * Maps NamingConvention values to and from their text form, and routes checks and conversions to
 * the StringCaseExtensions helpers. ToWire and TryParseWire are inverses for the four named
 * conventions. Matches and Convert dispatch the same four cases to the matching Is* or To* helper.
 * Any other value, such as an integer cast to the enum, makes ToWire, Matches and Convert throw
 * ArgumentOutOfRangeException.
 */
namespace Qualetro.Modules.ApiDesign.Domain.StyleGuide;

public static class NamingConventionExtensions
{
    public static string ToWire(this NamingConvention convention) => convention switch
    {
        NamingConvention.KebabCase => "kebab-case",
        NamingConvention.CamelCase => "camelCase",
        NamingConvention.PascalCase => "PascalCase",
        NamingConvention.Lowercase => "lowercase",
        _ => throw new ArgumentOutOfRangeException(nameof(convention), convention, null)
    };

    public const string DefaultSentinel = "default";

    /// <summary>
    /// Input is trimmed and lowercased before matching, so " PascalCase " and "PASCALCASE" both
    /// parse. On failure the out value is still set to KebabCase, so callers must test the return
    /// value rather than trust the out value.
    /// </summary>
    public static bool TryParseWire(string? value, out NamingConvention convention)
    {
        // A null value makes the switch subject null, which falls to the default branch.
        switch (value?.Trim().ToLowerInvariant())
        {
            case "kebab-case":
                convention = NamingConvention.KebabCase;
                return true;
            case "camelcase":
                convention = NamingConvention.CamelCase;
                return true;
            case "pascalcase":
                convention = NamingConvention.PascalCase;
                return true;
            case "lowercase":
                convention = NamingConvention.Lowercase;
                return true;
            default:
                convention = NamingConvention.KebabCase;
                return false;
        }
    }

    /// <summary>
    /// Returns true when <paramref name="value"/> satisfies the given convention.
    /// </summary>
    public static bool Matches(this string value, NamingConvention convention) => convention switch
    {
        NamingConvention.KebabCase => value.IsKebabCase(),
        NamingConvention.CamelCase => value.IsCamelCase(),
        NamingConvention.PascalCase => value.IsPascalCase(),
        NamingConvention.Lowercase => value.IsLowercase(),
        _ => throw new ArgumentOutOfRangeException(nameof(convention), convention, null)
    };

    /// <summary>
    /// Converts a word sequence into a string of the given convention.
    /// </summary>
    public static string Convert(this string value, NamingConvention convention) => convention switch
    {
        NamingConvention.KebabCase => value.ToKebabCase(),
        NamingConvention.CamelCase => value.ToCamelCase(),
        NamingConvention.PascalCase => value.ToPascalCase(),
        NamingConvention.Lowercase => value.ToLowercase(),
        _ => throw new ArgumentOutOfRangeException(nameof(convention), convention, null)
    };

    /// <summary>
    /// Built with ToWire so the strings can't drift from the wire format. The order is kebab-case,
    /// camelCase, PascalCase, lowercase.
    /// </summary>
    public static IReadOnlyList<string> AllWireValues { get; } =
        [ToWire(NamingConvention.KebabCase), ToWire(NamingConvention.CamelCase), ToWire(NamingConvention.PascalCase), ToWire(NamingConvention.Lowercase)];
}
