/*
 * Command record naming a test case and the acting user; it implements plain ICommand, so it
 * returns no result value.
 */
using Qualetro.Modules.Testing.Domain.Entities;
using Qualetro.Modules.Testing.Application.Exceptions;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Authorization;

namespace Qualetro.Modules.Testing.Application.Commands.UnlinkEndpoint;

/// <summary>
/// Access is declared against the test case found via TestCasePublicId, requiring the Editor role.
/// </summary>
[RequirePermission("tests:write")]
[RequireProjectAccessVia(ProjectScopedResource.TestCase, nameof(TestCasePublicId), TeamProjectRole.Editor)]
public record UnlinkEndpointCommand(
    long OrganizationId,
    Guid TestCasePublicId,
    long UserId) : ICommand;
