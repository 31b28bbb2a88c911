namespace Qualetro.Modules.Testing.Contracts;

/// <summary>
/// Set of fixtures loaded once; callers use <see cref="Resolve"/> to resolve placeholders.
/// </summary>
public interface IFixtureRenderContext
{
    /// <summary>
    /// Resolves one placeholder body against the fixtures already loaded, without reloading them
    /// per call.
    /// </summary>
    string Resolve(string placeholderBody);
    IReadOnlyCollection<string> FixtureNames { get; }
}
