using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.Projects.Contracts.Dtos;
using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Modules.Testing.Domain.Entities;
using Qualetro.Modules.Testing.Domain.Enums;
using Qualetro.Modules.Testing.Infrastructure.Services.Fixtures;
using Qualetro.Modules.Testing.Infrastructure.Services;

namespace Qualetro.Modules.Testing.Infrastructure.Services;

/// <summary>
/// Evaluates a test case's assertions against one completed HTTP response and returns one result
/// per assertion evaluated.
/// </summary>
public interface IAssertionEvaluationService
{
    /// <summary>
    /// Every context argument is optional; a null linked endpoint, variable set or fixture cache
    /// leaves the assertions that need it without that source. Schema checks default to AllowNulls
    /// null tolerance.
    /// </summary>
    Task<IReadOnlyList<AssertionResultDto>> Evaluate(
        IEnumerable<Assertion> assertions,
        int statusCode,
        Dictionary<string, string> headers,
        string body,
        long elapsedMs,
        EndpointContractDto? linkedEndpoint = null,
        IReadOnlyList<EnvironmentVariableDto>? envVariables = null,
        IReadOnlyDictionary<string, string>? runtimeVariables = null,
        IReadOnlyDictionary<string, string>? dataVariables = null,
        FixtureCache? fixtures = null,
        SchemaNullMode schemaNullMode = SchemaNullMode.AllowNulls);
}
