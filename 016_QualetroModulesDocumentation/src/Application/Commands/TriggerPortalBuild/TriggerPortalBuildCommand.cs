/*
 * A command to start a portal build for one documentation version, answered with a
 * TriggerPortalBuildResult.
 */
using System;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Documentation.Application.Commands.TriggerPortalBuild
{
    /// <summary>
    /// Gated by the docs:manage-portal permission plus Editor project access.
    /// </summary>
    [RequirePermission("docs:manage-portal")]
    [RequireProjectAccess(TeamProjectRole.Editor)]
    public record TriggerPortalBuildCommand(
        Guid ProjectPublicId,
        Guid DocumentationPublicId,
        Guid DocVersionPublicId,
        long TriggeredByUserId
    ) : ICommand<TriggerPortalBuildResult>, IProjectScoped;
}
