/*
 * Request record for running a test suite in a project, optionally with an environment, data set,
 * auth override or chosen cases, producing a TestSuiteExecutionResultDto.
 */
using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Modules.Testing.Domain.Enums;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Testing.Application.Commands.ExecuteTestSuite;

/// <summary>
/// Defaults unlike the scenario command: results are not persisted and errors are ignored, with one
/// iteration, no delay and one thread; a null CaseIds passes no case selection.
/// </summary>
[RequirePermission("tests:execute")]
[RequireProjectAccess(TeamProjectRole.Editor)]
public record ExecuteTestSuiteCommand(
    long OrganizationId,
    Guid ProjectPublicId,
    Guid TestSuitePublicId,
    Guid? EnvironmentPublicId,
    long UserId,
    bool PersistResults = false,
    int Iterations = 1,
    int DelayMs = 0,
    OnErrorBehavior OnError = OnErrorBehavior.Ignore,
    Guid? DataSetPublicId = null,
    int Threads = 1,
    string? AuthConfigOverride = null,
    Guid? ProgressRunId = null,
    IReadOnlyList<Guid>? CaseIds = null) : ICommand<TestSuiteExecutionResultDto>, IProjectScoped;
