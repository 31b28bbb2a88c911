/*
 * Command data for adding a step that points at a test case to a scenario, answered with a
 * ScenarioStepDto. Project access is checked only through the scenario, not the test case.
 */
using System;
using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Testing.Application.Commands.AddScenarioStep;

/// <summary>
/// Callers need the tests:write permission and the Editor role on the project reached through
/// ScenarioPublicId.
/// </summary>
[RequirePermission("tests:write")]
[RequireProjectAccessVia(ProjectScopedResource.TestScenario, idProperty: "ScenarioPublicId", TeamProjectRole.Editor)]
public record AddScenarioStepCommand(
    long OrganizationId,
    Guid ScenarioPublicId,
    Guid TestCasePublicId,
    bool IsEnabled,
    string? ConditionJson,
    long UserId) : ICommand<ScenarioStepDto>;
