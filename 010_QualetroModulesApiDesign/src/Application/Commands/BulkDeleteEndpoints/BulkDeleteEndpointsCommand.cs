/*
 * Message for deleting several endpoints of one spec in a single command, producing an int result.
 */
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Commands.BulkDeleteEndpoints;

/// <summary>
/// Nothing here checks EndpointPublicIds for an empty array or repeated ids.
/// </summary>
[RequirePermission("specs:delete")]
[RequireProjectAccess(TeamProjectRole.Editor)]
public record BulkDeleteEndpointsCommand(
    long OrganizationId,
    Guid ProjectPublicId,
    Guid SpecPublicId,
    Guid[] EndpointPublicIds,
    long ModifierUserId) : ICommand<int>, IProjectScoped;
