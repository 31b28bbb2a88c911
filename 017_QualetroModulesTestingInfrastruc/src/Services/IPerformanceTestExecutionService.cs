/*
 * Runs the chosen cases of a test suite for a given number of iterations and threads, with a delay
 * and an on-error behavior, and returns a PerformanceExecutionResultDto.
 */
using Qualetro.Modules.Testing.Domain.Entities;
using Qualetro.Modules.Testing.Domain.Enums;
using Qualetro.Shared.Security;
using Dtos = Qualetro.Modules.Projects.Contracts.Dtos;

namespace Qualetro.Modules.Testing.Infrastructure.Services;

public interface IPerformanceTestExecutionService
{
    /// <summary>
    /// runId is the same plain string key that the IPerformanceRunProgressReporter methods take;
    /// environmentPublicId and authConfigOverrideJson may be null.
    /// </summary>
    Task<PerformanceExecutionResultDto> ExecuteAsync(
        TestSuite testSuite,
        IReadOnlyList<TestCase> casesToRun,
        IReadOnlyList<Dtos.EnvironmentVariableDto> envVariables,
        int iterations,
        int threads,
        int delayMs,
        OnErrorBehavior onError,
        string runId,
        Guid projectPublicId,
        Guid? environmentPublicId,
        long userId,
        string? authConfigOverrideJson,
        ReadOnlyTargetGuard readOnlyTarget,
        CancellationToken cancellationToken);
}
