/*
 * Carries the name and owning suite for a new test case and returns a TestCaseDetailDto.
 */
using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Testing.Application.Commands.CreateTestCase;

/// <summary>
/// No project id is passed, so project access is checked through the TestSuitePublicId property,
/// with the Editor role.
/// </summary>
[RequirePermission("tests:write")]
/// <summary>
/// Resolves its parent TestSuite's ProjectPublicId, then requires Member.
/// </summary>
[RequireProjectAccessVia(ProjectScopedResource.TestSuite, nameof(TestSuitePublicId), TeamProjectRole.Editor)]
public record CreateTestCaseCommand(
    long OrganizationId,
    Guid TestSuitePublicId,
    string Name,
    long CreatorUserId) : ICommand<TestCaseDetailDto>;
