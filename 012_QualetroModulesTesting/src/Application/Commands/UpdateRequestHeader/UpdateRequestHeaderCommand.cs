using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Testing.Application.Commands.UpdateRequestHeader;

/// <summary>
/// Authorization is project-scoped: <see cref="RequireProjectAccessViaAttribute"/>
/// resolves the project through <see cref="HeaderPublicId"/> and enforces
/// per-project role.
/// </summary>
[RequirePermission("tests:write")]
[RequireProjectAccessVia(
    ProjectScopedResource.TestRequestHeader,
    nameof(HeaderPublicId),
    TeamProjectRole.Editor)]
public record UpdateRequestHeaderCommand(
    long OrganizationId,
    Guid TestCasePublicId,
    Guid HeaderPublicId,
    string Name,
    string Value,
    bool IsEnabled,
    long UserId) : ICommand;
