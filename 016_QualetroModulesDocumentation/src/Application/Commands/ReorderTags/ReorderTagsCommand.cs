using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Documentation.Application.Commands.ReorderTags;

/// <summary>
/// Needs docs:write plus admin access. OrderedTagNames gives the wanted tag sequence within one
/// spec snapshot.
/// </summary>
[RequirePermission("docs:write")]
[RequireProjectAccess(TeamProjectRole.Admin)]
public record ReorderTagsCommand(
    Guid ProjectPublicId,
    Guid DocumentationPublicId,
    Guid VersionPublicId,
    Guid SpecSnapshotPublicId,
    IReadOnlyList<string> OrderedTagNames,
    long UserId) : ICommand, IProjectScoped;
