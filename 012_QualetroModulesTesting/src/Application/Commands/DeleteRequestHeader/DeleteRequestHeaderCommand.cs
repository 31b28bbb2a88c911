using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Testing.Application.Commands.DeleteRequestHeader;

/// <summary>
/// Deletes a request header. Access is checked through the header's project;
/// <c>tests:write</c> permission.
/// </summary>
[RequireProjectAccessVia(ProjectScopedResource.TestRequestHeader, idProperty: "HeaderPublicId")]
[RequirePermission("tests:write")]
public record DeleteRequestHeaderCommand(long OrganizationId, Guid TestCasePublicId, Guid HeaderPublicId, long UserId) : ICommand;
