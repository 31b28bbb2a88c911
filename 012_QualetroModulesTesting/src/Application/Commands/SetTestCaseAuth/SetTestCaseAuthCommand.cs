/*
 * Command that applies an auth override to a single test case and returns the resolved auth that
 * results.
 */
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;
using Qualetro.Modules.Testing.Contracts.Dtos;

namespace Qualetro.Modules.Testing.Application.Commands.SetTestCaseAuth;

[RequirePermission("tests:write")]
[RequireProjectAccessVia(ProjectScopedResource.TestCase, nameof(TestCasePublicId), TeamProjectRole.Editor)]
public record SetTestCaseAuthCommand(
    long OrganizationId,
    Guid TestCasePublicId,
    SetAuthOverrideRequest Override,
    long UserId
) : ICommand<ResolvedAuthDto>;
