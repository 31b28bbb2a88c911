/*
 * Command record carrying a requested endpoint order for a whole spec, with no version id, as an
 * ordered list of endpoint public ids.
 */
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Commands.ReorderEndpoints;

[RequirePermission("specs:write")]
[RequireProjectAccess(TeamProjectRole.Editor)]
public record ReorderEndpointsCommand(
    long OrganizationId,
    Guid ProjectPublicId,
    Guid SpecPublicId,
    IReadOnlyList<Guid> EndpointPublicIds,
    long ModifierUserId) : ICommand, IProjectScoped;
