/*
 * Request record naming a project, documentation and version by public id to become the portal
 * default, plus the acting user's id.
 */
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Documentation.Application.Commands.SetDefaultPortalVersion;

[RequirePermission("docs:manage-portal")]
[RequireProjectAccess(TeamProjectRole.Admin)]
public record SetDefaultPortalVersionCommand(
    Guid ProjectPublicId,
    Guid DocumentationPublicId,
    Guid DocVersionPublicId,
    long UserId
) : ICommand, IProjectScoped;
