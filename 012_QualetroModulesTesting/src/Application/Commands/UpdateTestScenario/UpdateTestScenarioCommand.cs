/*
 * Defines the request to update a test scenario's name, description and tags, which is answered
 * with a TestScenarioDetailDto.
 */
using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Testing.Application.Commands.UpdateTestScenario;

/// <summary>
/// Callers need the tests:write permission and the Editor role on the project reached through the
/// scenario given by ScenarioPublicId.
/// </summary>
[RequirePermission("tests:write")]
[RequireProjectAccessVia(ProjectScopedResource.TestScenario, "ScenarioPublicId", TeamProjectRole.Editor)]
public record UpdateTestScenarioCommand(
    long OrganizationId,
    Guid ScenarioPublicId,
    string Name,
    string Description,
    string[] Tags,
    long UserId,
    byte[]? ExpectedRowVersion = null
) : ICommand<TestScenarioDetailDto>;
