/*
 * Request to remove a fixture import by public id within a project; the plain ICommand declares no
 * result type.
 */
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Testing.Application.Commands.RemoveFixtureImport;

[RequirePermission("tests:write")]
[RequireProjectAccess]
public record RemoveFixtureImportCommand(
    long OrganizationId,
    Guid ProjectPublicId,
    Guid ImportPublicId,
    long DeleterUserId
) : ICommand, IProjectScoped;
