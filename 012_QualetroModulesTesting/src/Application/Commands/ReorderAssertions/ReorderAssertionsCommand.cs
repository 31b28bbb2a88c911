/*
 * Request to reorder a test case's assertions by id; project access is checked through the test
 * case's public id, so no project id is carried.
 */
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Testing.Application.Commands.ReorderAssertions;

[RequirePermission("tests:write")]
[RequireProjectAccessVia(ProjectScopedResource.TestCase, nameof(TestCasePublicId))]
public record ReorderAssertionsCommand(
    long OrganizationId,
    Guid TestCasePublicId,
    IReadOnlyList<Guid> AssertionIds,
    long UserId
) : ICommand;
