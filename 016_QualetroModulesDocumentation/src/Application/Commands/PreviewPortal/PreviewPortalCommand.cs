using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Documentation.Application.Commands.PreviewPortal;

// Preview = "render as-of this version, no publish" — guarded by
// `docs:manage-portal` plus `RequireProjectAccess(Admin)`.
[RequirePermission("docs:manage-portal")]
[RequireProjectAccess(TeamProjectRole.Admin)]
public record PreviewPortalCommand(
    Guid ProjectPublicId,
    Guid DocumentationPublicId,
    Guid DocVersionPublicId,
    long TriggeredByUserId) : ICommand<PreviewPortalResult>, IProjectScoped;
