using Qualetro.Modules.Testing.Domain.Authorization;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Testing.Application.Commands.DeleteTestScenario;

/// <summary>
/// Resources/Actions: <see cref="ScenarioPermissionManifest"/> (<c>tests:write</c>, project via scenario).
/// </summary>
[RequirePermission("tests:write")]
[RequireProjectAccessVia(ProjectScopedResource.TestScenario, "ScenarioPublicId")]
public record DeleteTestScenarioCommand(
    long OrganizationId,
    Guid ScenarioPublicId,
    long UserId) : ICommand;
