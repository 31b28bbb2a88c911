namespace Qualetro.Modules.Testing.Infrastructure.Services.Fixtures;

/// <summary>
/// Single element of a parsed fixture path. The parser produces a flat
/// list of these; FixtureCache walks them left-to-right against a JSON
/// tree. A wildcard yields an array of all children, and the remainder of
/// the path is applied to that array.
/// </summary>
public abstract record FixturePathSegment
{
    /// <summary>
    /// Property name matching in traversal is case-sensitive, unlike fixture names in the cache.
    /// </summary>
    public sealed record Property(string Name) : FixturePathSegment;
    /// <summary>
    /// Negative values can be produced by the parser; traversal treats any out-of-range index as no
    /// match.
    /// </summary>
    public sealed record Index(int Value) : FixturePathSegment;
    public sealed record Wildcard : FixturePathSegment;
    public sealed record Filter(string Field, FilterOperator Operator, string Literal) : FixturePathSegment;
}
