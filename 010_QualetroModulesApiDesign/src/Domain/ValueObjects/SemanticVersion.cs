namespace Qualetro.Modules.ApiDesign.Domain.ValueObjects;

/// <summary>
/// Three-number semantic version (v.1.10.0 § Key_Terms_And_Glossary "Semantic Versioning").
/// Versions are never deleted (SC-VERSION-IMMUTABILITY); Initial is 1.0.0 (NF-VERSION-SEVERITY-INITIAL-01).
/// </summary>
public readonly record struct SemanticVersion : IComparable<SemanticVersion>
{
    private SemanticVersion(int major, int minor, int patch)
    {
        Major = major;
        Minor = minor;
        Patch = patch;
    }

    /// <summary>Gets the major version number.</summary>
    public int Major { get; }

    /// <summary>Gets the minor version number.</summary>
    public int Minor { get; }

    /// <summary>Gets the patch version number.</summary>
    public int Patch { get; }

    /// <summary>Parses a strict <c>Major.Minor.Patch</c> string (no pre-release or build metadata). Returns false for null, blank, or malformed input.</summary>
    public static bool TryParse(string? versionString, out SemanticVersion version)
    {
        version = default;
        if (string.IsNullOrWhiteSpace(versionString))
        {
            return false;
        }

        var parts = versionString.Trim().Split('.');
        if (parts.Length is not 3)
        {
            return false;
        }

        // int.TryParse accepts a leading sign, so the explicit negative check is what rejects
        // "-1.0.0"; "+1.0.0" still parses as 1.0.0.
        if (!int.TryParse(parts[0], out var major) || major < 0)
        {
            return false;
        }

        if (!int.TryParse(parts[1], out var minor) || minor < 0)
        {
            return false;
        }

        if (!int.TryParse(parts[2], out var patch) || patch < 0)
        {
            return false;
        }

        // This is the only path that builds an instance from text, so every parsed version has
        // non-negative parts.
        version = new SemanticVersion(major, minor, patch);
        return true;
    }

    /// <summary>Parses a <c>Major.Minor.Patch</c> string; throws when the input is malformed.</summary>
    /// <exception cref="ArgumentException">The input is not a strict Major.Minor.Patch string.</exception>
    public static SemanticVersion Parse(string versionString)
    {
        // TryParse also fails on null, so a null input surfaces here as ArgumentException, not
        // ArgumentNullException.
        if (!TryParse(versionString, out var version))
        {
            throw new ArgumentException($"Invalid semantic version: '{versionString}'. Expected format: Major.Minor.Patch (e.g., 1.0.0)", nameof(versionString));
        }

        return version;
    }

    /// <summary>Returns the next major, minor and patch versions a new specification may be released as.</summary>
    public (SemanticVersion Major, SemanticVersion Minor, SemanticVersion Patch) GetNextVersions() =>
        (new SemanticVersion(Major + 1, 0, 0), new SemanticVersion(Major, Minor + 1, 0), new SemanticVersion(Major, Minor, Patch + 1));

    /// <summary>
    /// Compares numerically part by part, so 1.10.0 sorts after 1.9.0, unlike string ordering.
    /// </summary>
    public int CompareTo(SemanticVersion other)
    {
        var majorComparison = Major.CompareTo(other.Major);
        if (majorComparison is not 0)
        {
            return majorComparison;
        }

        var minorComparison = Minor.CompareTo(other.Minor);
        if (minorComparison is not 0)
        {
            return minorComparison;
        }

        return Patch.CompareTo(other.Patch);
    }

    /// <summary>Returns the canonical <c>Major.Minor.Patch</c> string.</summary>
    public override string ToString() => $"{Major}.{Minor}.{Patch}";

    public static bool operator <(SemanticVersion left, SemanticVersion right) => left.CompareTo(right) < 0;

    public static bool operator >(SemanticVersion left, SemanticVersion right) => left.CompareTo(right) > 0;

    public static bool operator <=(SemanticVersion left, SemanticVersion right) => left.CompareTo(right) <= 0;

    public static bool operator >=(SemanticVersion left, SemanticVersion right) => left.CompareTo(right) >= 0;

    /// <summary>Gets the canonical first version (1.0.0).</summary>
    public static SemanticVersion Initial => new(1, 0, 0);
}
