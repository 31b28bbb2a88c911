/*
 * Requests deleting one assertion from a test case.
 */
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Testing.Application.Commands.DeleteAssertion;

/// <summary>
/// With no ProjectPublicId field, project access is declared through the AssertionPublicId
/// property, named as a string.
/// </summary>
[RequirePermission("tests:write")]
[RequireProjectAccessVia(ProjectScopedResource.Assertion, "AssertionPublicId", TeamProjectRole.Editor)]
public record DeleteAssertionCommand(
    long OrganizationId,
    Guid TestCasePublicId,
    Guid AssertionPublicId,
    long UserId
) : ICommand;
