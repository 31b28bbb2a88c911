using Qualetro.Modules.Projects.Contracts.Dtos;
using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Modules.Testing.Domain.Entities;
using Qualetro.Modules.Testing.Infrastructure.Services.Fixtures;

namespace Qualetro.Modules.Testing.Infrastructure.Services.Seeds;

/// <summary>
/// Builds the same plan as a live seed run, so both must reject the same stored data.
/// </summary>
public interface ISeedDryRunService
{
    /// <summary>
    /// Pure planning path — produces the numbered execution plan (each test case's
    /// resolved URL, method, headers, body) without sending any HTTP.
    /// Throws <see cref="Qualetro.Shared.Domain.Exceptions.ValidationException"/>
    /// for corrupt storage (embedded literal secret)
    /// matching the live executor.
    /// </summary>
    SeedDryRunResultDto DryRun(
        Seed seed,
        string sequenceJson,
        IReadOnlyList<EnvironmentVariableDto> envVariables,
        FixtureCache fixtureCache);
}
