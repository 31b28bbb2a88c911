namespace Qualetro.Modules.Testing.Domain.Enums;

/// <summary>
/// Body format used to store and render a fixture.
/// </summary>
public enum FixtureFormat
{
    /// <summary>
    /// Values are stored, so new formats must take fresh numbers.
    /// </summary>
    Yaml = 0,
    Json = 1,
}
