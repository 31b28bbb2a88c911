using Qualetro.Modules.Projects.Contracts.Dtos;
using Dtos = Qualetro.Modules.Projects.Contracts.Dtos;
using Qualetro.Modules.Testing.Contracts.Dtos;

namespace Qualetro.Modules.Testing.Infrastructure.Services.Seeds;

/// <summary>
/// Executes a single test case within a seed's sequential execution.
/// Handles request preparation, variable substitution, and ResourceBank storage retrieval.
/// </summary>
public interface ISeedTestCaseExecutor
{
    /// <summary>
    /// Gets a read-only view of variables; capturing values into them is the seed executor's job.
    /// </summary>
    Task<TestCaseExecutionResultDto> ExecuteAsync(
        SeedExecutionContext context,
        Guid testCasePublicId,
        IReadOnlyDictionary<string, string> runtimeVariables,
        CancellationToken cancellationToken);
}
