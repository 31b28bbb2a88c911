/*
 * Request record for running one test scenario in a project, optionally against an environment,
 * and producing a TestScenarioExecutionResultDto.
 */
using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Modules.Testing.Domain.Enums;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Testing.Application.Commands.ExecuteTestScenario;

/// <summary>
/// Marked as needing the tests:execute permission and Editor project access; by default results are
/// persisted and the run stops on the first error.
/// </summary>
[RequirePermission("tests:execute")]
[RequireProjectAccess(TeamProjectRole.Editor)]
public record ExecuteTestScenarioCommand(
    long OrganizationId,
    Guid ProjectPublicId,
    Guid ScenarioPublicId,
    Guid? EnvironmentPublicId,
    long UserId,
    bool PersistResults = true,
    OnErrorBehavior OnError = OnErrorBehavior.Stop,
    Guid? ProgressRunId = null) : ICommand<TestScenarioExecutionResultDto>, IProjectScoped;
