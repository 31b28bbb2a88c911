namespace Qualetro.Modules.Testing.Infrastructure.Services.Fixtures;

/// <summary>
/// Interface for parsing a Fixture Path Expression into its constituent segments.
/// </summary>
public interface IFixturePathParser
{
    /// <summary>
    /// Parses an Expression into segments (prefix, parent key, field path, pipe chain).
    /// </summary>
    /// <param name="expression">The raw expression inside {{}}.</param>
    /// <returns>A parsed path result containing segments and flags.</returns>
    ParsedFixturePath Parse(string expression);
}
