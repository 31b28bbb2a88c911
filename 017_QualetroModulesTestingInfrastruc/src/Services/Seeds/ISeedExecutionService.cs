using Qualetro.Modules.Projects.Contracts.Dtos;
using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Modules.Testing.Domain.Entities;
using Qualetro.Modules.Testing.Infrastructure.Services.Fixtures;

namespace Qualetro.Modules.Testing.Infrastructure.Services.Seeds;

/// <summary>
/// Replaces SeedExecutionHandler. Runs a Seed's test cases in order, captures
/// variables from the seed's ResponseExtractions, and returns the final
/// runtimeVariables dictionary for inheritance by downstream test cases.
///
/// If any step fails and the org's AbortOnSeedCaseFailure flag is true, execution
/// aborts immediately and throws SeedExecutionException. Otherwise all steps run
/// and the first error is recorded in the result for the caller to surface as a
/// warning.
/// </summary>
public interface ISeedExecutionService
{
    /// <summary>
    /// The runtimeVariables dictionary is mutable; captured values are written into it for later
    /// cases.
    /// </summary>
    Task<SeedExecutionResultDto> ExecuteAsync(
        Seed seed,
        string sequenceJson,
        IReadOnlyList<EnvironmentVariableDto> envVariables,
        IDictionary<string, string> runtimeVariables,
        FixtureCache fixtureCache,
        CancellationToken cancellationToken,
        SeedExecutionContext? context = null);
}
