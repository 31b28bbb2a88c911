/*
 * Message for moving several endpoints of one spec into a folder, producing an int result.
 */
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Commands.BulkMoveEndpoints;

/// <summary>
/// FolderPublicId is nullable, so a move can carry no target folder at all.
/// </summary>
[RequirePermission("specs:write")]
[RequireProjectAccess(TeamProjectRole.Editor)]
public record BulkMoveEndpointsCommand(
    long OrganizationId,
    Guid ProjectPublicId,
    Guid SpecPublicId,
    IReadOnlyList<Guid> EndpointPublicIds,
    Guid? FolderPublicId,
    long ModifierUserId) : ICommand<int>, IProjectScoped;
