/*
 * Names a request body component inside one spec version, along with the organization, project and
 * deleting user.
 */
namespace Qualetro.Modules.ApiDesign.Application.Commands.DeleteRequestBodyComponent;

using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

/// <summary>
/// It needs the specs:delete permission and the Editor role.
/// </summary>
[RequirePermission("specs:delete")]
[RequireProjectAccess(TeamProjectRole.Editor)]
public record DeleteRequestBodyComponentCommand(
    long OrganizationId,
    Guid ProjectPublicId,
    Guid SpecPublicId,
    Guid VersionPublicId,
    Guid RequestBodyComponentPublicId,
    long DeleterUserId) : ICommand, IProjectScoped;
