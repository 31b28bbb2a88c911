using MediatR;
using Qualetro.Modules.Security.Contracts.Dtos;
using Qualetro.Modules.Security.Domain.Enums;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Security.Application.Commands.BulkUpdateFindingStatus;

/// <summary>
/// Sets status (and optional assignment + notes) on many findings in one project in
/// a single call.
/// </summary>
[RequirePermission("security:write")]
[RequireProjectAccess(TeamProjectRole.Editor)]
public sealed record BulkUpdateFindingStatusCommand(
    long OrganizationId,
    Guid ProjectPublicId,
    IReadOnlyList<Guid> FindingPublicIds,
    FindingStatus NewStatus,
    Guid? AssignedToUserPublicId,
    string? ResolutionNotes,
    long ActorUserId) : ICommand<BulkUpdateFindingStatusResultDto>, IProjectScoped;
