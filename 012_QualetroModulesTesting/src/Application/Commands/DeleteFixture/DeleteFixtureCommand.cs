/*
 * Requests deleting one fixture in a project and records the deleting user; it needs "tests:write"
 * and Editor access.
 */
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Testing.Application.Commands.DeleteFixture;

[RequirePermission("tests:write")]
[RequireProjectAccess(TeamProjectRole.Editor)]
public record DeleteFixtureCommand(
    long OrganizationId,
    Guid ProjectPublicId,
    Guid FixturePublicId,
    long DeleterUserId
) : ICommand, IProjectScoped;
