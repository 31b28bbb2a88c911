/*
 * Request to reorder a test case's request headers by id, with project access resolved through the
 * test case rather than a project id.
 */
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Testing.Application.Commands.ReorderRequestHeaders;

[RequirePermission("tests:write")]
[RequireProjectAccessVia(ProjectScopedResource.TestCase, nameof(TestCasePublicId))]
public record ReorderRequestHeadersCommand(
    long OrganizationId,
    Guid TestCasePublicId,
    IReadOnlyList<Guid> HeaderIds,
    long UserId
) : ICommand;
