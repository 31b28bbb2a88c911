namespace Qualetro.Modules.Testing.Infrastructure.Services;

/// <summary>
/// Both methods return null when there is neither an explicit nor a default environment.
/// </summary>
public interface ITestEnvironmentResolver
{
    /// <summary>
    /// Resolves the environment ID for a test case. If environmentPublicId is provided, validates it
    /// belongs to the case's project. Otherwise returns the default environment.
    /// </summary>
    Task<long?> ResolveForTestCaseAsync(Guid testCasePublicId, Guid? environmentPublicId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Resolves the environment ID for a test suite. If environmentPublicId is provided, validates it
    /// belongs to the suite's project. Otherwise returns the default environment.
    /// </summary>
    Task<long?> ResolveForSuiteAsync(Guid testSuitePublicId, Guid? environmentPublicId, CancellationToken cancellationToken = default);
}
