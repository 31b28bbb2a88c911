using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Commands.RestoreEndpoint;

/// <summary>
/// Restores a soft-deleted endpoint, clearing the deleted marker fields.
/// </summary>
[RequirePermission("specs:write")]
[RequireProjectAccess(TeamProjectRole.Editor)]
public record RestoreEndpointCommand(
    long OrganizationId,
    Guid ProjectPublicId,
    Guid SpecPublicId,
    Guid VersionPublicId,
    Guid EndpointPublicId,
    long RestorerUserId) : ICommand, IProjectScoped;
