using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Commands.DeleteParameter;

/// <summary>
/// Carries no OrganizationId, unlike the component command, so scope comes from the project
/// identifier alone; needs Editor and SpecsDelete.
/// </summary>
[RequireProjectAccess(TeamProjectRole.Editor)]
[RequirePermission(Permissions.SpecsDelete)]
public record DeleteParameterCommand(
    Guid ProjectPublicId,
    Guid SpecPublicId,
    Guid EndpointPublicId,
    Guid ParameterPublicId,
    long DeleterUserId) : ICommand, IProjectScoped;
