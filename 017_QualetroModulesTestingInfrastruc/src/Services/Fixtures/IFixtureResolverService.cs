namespace Qualetro.Modules.Testing.Infrastructure.Services.Fixtures;

/// <summary>
/// Loads all fixtures for a project/test case/suite and returns an in-memory
/// FixtureCache. The cache is a case-local snapshot — it is created at the start
/// of each test case execution and does not leak across iterations or cases.
/// </summary>
public interface IFixtureResolverService
{
    /// <summary>
    /// Loads and parses all fixtures relevant to the given scope.
    /// Malformed fixtures are skipped with a console warning — execution continues.
    /// Returns an empty (but non-null) cache if no fixtures exist.
    /// </summary>
    Task<FixtureCache> LoadFixturesAsync(long projectId, FixtureScope scope, CancellationToken cancellationToken);
}
