/*
 * Command data for adding a wait step, with its duration in milliseconds, to a scenario. It
 * returns the same ScenarioStepDto type as test-case steps.
 */
using System;
using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Testing.Application.Commands.AddWaitStep;

/// <summary>
/// Authorization matches AddScenarioStepCommand: tests:write plus the Editor role on the project
/// resolved from ScenarioPublicId.
/// </summary>
[RequirePermission("tests:write")]
[RequireProjectAccessVia(ProjectScopedResource.TestScenario, idProperty: "ScenarioPublicId", TeamProjectRole.Editor)]
public record AddWaitStepCommand(
    long OrganizationId,
    Guid ScenarioPublicId,
    int WaitDurationMs,
    bool IsEnabled,
    string? ConditionJson,
    long UserId) : ICommand<ScenarioStepDto>;
