/*
 * Describes a request to execute one test case in a project and get back a
 * TestCaseExecutionResultDto; EnvironmentPublicId may be null, and it needs "tests:execute" rather
 * than "tests:write".
 */
using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Testing.Application.Commands.DebugTestCase;

[RequirePermission("tests:execute")]
[RequireProjectAccess(TeamProjectRole.Editor)]
public record DebugTestCaseCommand(
    long OrganizationId,
    Guid ProjectPublicId,
    Guid TestCasePublicId,
    Guid? EnvironmentPublicId,
    long UserId
) : ICommand<TestCaseExecutionResultDto>, IProjectScoped;
