using Qualetro.Modules.Testing.Domain.Authorization;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Testing.Application.Commands.DeleteTestCase;

/// <summary>
/// Resources/Actions: <see cref="TestCasePermissionManifest"/> (<c>tests:write</c>, project via test case).
/// </summary>
[RequirePermission("tests:write")]
[RequireProjectAccessVia(ProjectScopedResource.TestCase, "TestCasePublicId")]
public record DeleteTestCaseCommand(long OrganizationId, Guid TestCasePublicId, long DeleterUserId) : ICommand;
