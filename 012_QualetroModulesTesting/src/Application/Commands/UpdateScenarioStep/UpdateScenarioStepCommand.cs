/*
 * Immutable request to change one scenario step, answered with a ScenarioStepDto. Its attributes
 * require the tests:write permission and Editor access to the project that owns the step.
 */
using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Shared;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Testing.Application.Commands.UpdateScenarioStep;

/// <summary>
/// The string matches the StepPublicId property name, so rename them together.
/// </summary>
[RequirePermission("tests:write")]
[RequireProjectAccessVia(ProjectScopedResource.ScenarioStep, "StepPublicId", TeamProjectRole.Editor)]
public record UpdateScenarioStepCommand(
    long OrganizationId,
    Guid StepPublicId,
    Guid? TestCasePublicId,
    bool? IsEnabled,
    string? ConditionJson,
    long UserId,
    byte[]? ExpectedRowVersion = null) : ICommand<ScenarioStepDto>;
