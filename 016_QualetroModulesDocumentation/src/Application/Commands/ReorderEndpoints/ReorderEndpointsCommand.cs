using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Documentation.Application.Commands.ReorderEndpoints;

/// <summary>
/// Needs docs:write plus admin access. OrderedEndpointIds lists endpoint identifiers as strings, in
/// wanted order, for one snapshot.
/// </summary>
[RequirePermission("docs:write")]
[RequireProjectAccess(TeamProjectRole.Admin)]
public record ReorderEndpointsCommand(
    Guid ProjectPublicId,
    Guid DocumentationPublicId,
    Guid VersionPublicId,
    Guid SpecSnapshotPublicId,
    IReadOnlyList<string> OrderedEndpointIds,
    long UserId) : ICommand, IProjectScoped;
