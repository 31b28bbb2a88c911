using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Commands.DeleteParameterComponent;

/// <summary>
/// Needs both Editor access to the project and the SpecsDelete permission; the component is
/// addressed within one spec version.
/// </summary>
[RequireProjectAccess(TeamProjectRole.Editor)]
[RequirePermission(Permissions.SpecsDelete)]
public record DeleteParameterComponentCommand(
    long OrganizationId,
    Guid ProjectPublicId,
    Guid SpecPublicId,
    Guid VersionPublicId,
    Guid ParameterComponentPublicId,
    long DeleterUserId) : ICommand, IProjectScoped;
