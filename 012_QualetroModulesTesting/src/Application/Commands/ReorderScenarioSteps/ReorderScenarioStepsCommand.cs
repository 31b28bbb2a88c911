using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;
using System;

namespace Qualetro.Modules.Testing.Application.Commands.ReorderScenarioSteps;

/// <summary>
///     Command to renumber scenario step positions after a drag-and-drop
///     reorder.
/// </summary>
[RequirePermission("tests:write")]
[RequireProjectAccessVia(ProjectScopedResource.TestScenario, "ScenarioPublicId", TeamProjectRole.Editor)]
public record ReorderScenarioStepsCommand(
    long OrganizationId,
    Guid ScenarioPublicId,
    Guid[] OrderedStepIds,
    long UserId) : ICommand;
