using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Commands.DeleteEndpointTag;

/// <summary>
/// Command to delete a tag.
/// </summary>
[RequirePermission("specs:delete")]
[RequireProjectAccess(TeamProjectRole.Editor)]
public record DeleteEndpointTagCommand(
    long OrganizationId,
    Guid ProjectPublicId,
    Guid SpecPublicId,
    Guid VersionPublicId,
    Guid TagPublicId,
    long DeleterUserId)
    : ICommand, IProjectScoped;
