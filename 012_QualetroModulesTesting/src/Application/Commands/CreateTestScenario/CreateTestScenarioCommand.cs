using System;
using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Testing.Application.Commands.CreateTestScenario;

/// <summary>
/// Creates a test scenario in the named project.
/// </summary>
[RequireProjectAccess(TeamProjectRole.Editor)]
[RequirePermission("tests:write")]
public record CreateTestScenarioCommand(
    long OrganizationId,
    Guid ProjectPublicId,
    string Name,
    string? Description,
    string[]? Tags,
    long CreatorUserId) : ICommand<TestScenarioDetailDto>, IProjectScoped;
