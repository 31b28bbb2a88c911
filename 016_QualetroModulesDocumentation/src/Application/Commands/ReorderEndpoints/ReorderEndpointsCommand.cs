using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Documentation.Application.Commands.ReorderEndpoints;

/// <summary>
/// Needs docs:write plus owner access. OrderedEndpointIds lists endpoint identifiers as strings, in
/// wanted order, for one snapshot.
/// </summary>
[RequirePermission("docs:write")]
[RequireProjectAccess(TeamProjectRole.Owner)]
public record ReorderEndpointsCommand(
    Guid ProjectPublicId,
    Guid DocumentationPublicId,
    Guid VersionPublicId,
    Guid SpecSnapshotPublicId,
    IReadOnlyList<string> OrderedEndpointIds,
    long UserId) : ICommand, IProjectScoped;
