using System.Collections.Generic;
using System.Text.Json.Serialization;
using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Testing.Application.Commands.ExecuteTestCase;

/// <summary>
/// Ad-hoc execution of one TestCase against a TestEnvironment.
/// </summary>
[RequirePermission("tests:execute")]
[RequireProjectAccess(TeamProjectRole.Editor)]
public record ExecuteTestCaseCommand(
    long OrganizationId,
    Guid ProjectPublicId,
    Guid TestCasePublicId,
    Guid? EnvironmentPublicId,
    long UserId,
    IReadOnlyDictionary<string, string>? RuntimeVariables = null,
    string? AuthConfigOverride = null,
    Guid? DataSetPublicId = null)
    : ICommand<TestCaseExecutionResultDto>, IProjectScoped;
