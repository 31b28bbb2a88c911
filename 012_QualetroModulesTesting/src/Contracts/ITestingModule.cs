using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Shared.Modules;

namespace Qualetro.Modules.Testing.Contracts;

/// <summary>
/// Cross-module facade for the Testing module (fixture rendering, request auth).
/// </summary>
public interface ITestingModule
{
    /// <summary>
    /// Renders one named fixture body for a project, passing it through the given pipe chain.
    /// </summary>
    Task<FixtureRenderResult> RenderFixtureBodyAsync(
        long projectId,
        string fixtureName,
        string pipeChain,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Load the fixtures visible to <paramref name="projectId"/> once and return them as an
    /// <see cref="IFixtureRenderContext"/>.
    /// </summary>
    Task<IFixtureRenderContext> LoadRenderContextAsync(
        long projectId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Resolve a single fixture example for documentation output.
    /// </summary>
    Task<string> ResolveDocExampleAsync(
        long projectId,
        string fixtureName,
        string pipeChain,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns the consumers of the given fixture.
    /// </summary>
    Task<IReadOnlyList<FixtureConsumerDto>> FindFixtureConsumersAsync(
        long projectId,
        Guid fixturePublicId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns every fixture of the project.
    /// </summary>
    Task<IReadOnlyList<FixtureSummaryDto>> ListProjectFixturesAsync(
        long projectId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns one fixture by its public id.
    /// </summary>
    Task<FixtureDetailSnapshotDto> GetFixtureByPublicIdAsync(
        long projectId,
        Guid fixturePublicId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Encrypt the sensitive values in an auth config JSON blob.
    /// </summary>
    Task<string> EncryptAuthConfigJsonAsync(
        string plainAuthConfigJson,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Mask the sensitive values in an encrypted auth config JSON blob.
    /// </summary>
    Task<string> MaskAuthConfigJsonAsync(
        string encryptedAuthConfigJson,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Resolve the auth to apply to a request from its auth config and environment.
    /// </summary>
    Task<RequestAuthApplicationDto> ResolveAuthForRequestAsync(
        string encryptedAuthConfigJson,
        long environmentId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Resolve the auth to apply to a request from the environment only.
    /// </summary>
    Task<RequestAuthApplicationDto> ResolveEnvironmentAuthForRequestAsync(
        long environmentId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Load all test cases of a project for drift computation.
    /// </summary>
    Task<IReadOnlyList<TestCaseForDiscoveryDto>> GetTestCasesForDiscoveryAsync(
        long projectId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns the test coverage breakdown for a project.
    /// </summary>
    Task<TestCoverageDto> GetTestCoverageForProjectAsync(
        long projectId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Counts the test suites of an organization rather than of a single project.
    /// </summary>
    Task<int> GetTestSuiteCountAsync(
        long organizationId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Counts an organization's test runs in one calendar month; month is expected in the 1 to 12
    /// range.
    /// </summary>
    Task<int> GetTestRunsForMonthAsync(
        long organizationId,
        int year,
        int month,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Lists test cases of one spec whose stored request shape has drifted from the spec.
    /// </summary>
    Task<IReadOnlyList<TestCaseDriftRowDto>> GetDriftedTestCasesForSpecAsync(
        long organizationId,
        long specId,
        CancellationToken cancellationToken = default);
}
