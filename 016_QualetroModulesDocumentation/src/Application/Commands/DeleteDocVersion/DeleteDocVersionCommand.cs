using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Documentation.Application.Commands.DeleteDocVersion;

// Only `docs:publish` is the permission key — not `docs:write` — combined
// with the `Member` project tier.
[RequirePermission("docs:publish")]
[RequireProjectAccess(TeamProjectRole.Editor)]
public record DeleteDocVersionCommand(
    Guid ProjectPublicId,
    Guid DocumentationPublicId,
    Guid VersionPublicId,
    long DeletedByUserId) : ICommand, IProjectScoped;
