using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Testing.Application.Commands.DeleteRequestConfig;

/// <summary>
/// Deletes a test case's request configuration. Access is checked through the test case's project;
/// <c>tests:write</c> permission.
/// </summary>
[RequireProjectAccessVia(ProjectScopedResource.TestCase, idProperty: "TestCasePublicId")]
[RequirePermission("tests:write")]
public record DeleteRequestConfigCommand(long OrganizationId, Guid TestCasePublicId, long UserId) : ICommand;
