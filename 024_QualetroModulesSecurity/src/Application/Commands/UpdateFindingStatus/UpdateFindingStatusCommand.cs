using Qualetro.Modules.Security.Contracts.Dtos;
using Qualetro.Modules.Security.Domain.Enums;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Security.Application.Commands.UpdateFindingStatus;

/// <summary>
/// Needs the security:write permission and the Admin project role. The finding is identified by
/// FindingPublicId, and the updated finding comes back as a SecurityFindingDto.
/// </summary>
[RequirePermission("security:write")]
[RequireProjectAccess(TeamProjectRole.Admin)]
public sealed record UpdateFindingStatusCommand(
    long OrganizationId,
    Guid ProjectPublicId,
    Guid FindingPublicId,
    FindingStatus NewStatus,
    Guid? AssignedToUserPublicId,
    string ResolutionNotes,
    long ActorUserId
) : ICommand<SecurityFindingDto>, IProjectScoped;
