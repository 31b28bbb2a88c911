using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Testing.Application.Commands.DeleteScenarioStep;

/// <summary>
/// Deletes a single scenario step. Access is checked through the step's project;
/// <c>tests:write</c> permission.
/// </summary>
[RequireProjectAccessVia(ProjectScopedResource.ScenarioStep, idProperty: "StepPublicId")]
[RequirePermission("tests:write")]
public record DeleteScenarioStepCommand(long OrganizationId, Guid StepPublicId, long UserId) : ICommand;
