/*
 * Identifies one scheduled publish of a spec version within a project to cancel, along with the
 * acting user.
 */
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Commands.CancelScheduledPublish;

[RequirePermission("specs:write")]
[RequireProjectAccess(TeamProjectRole.Editor)]
public record CancelScheduledPublishCommand(
    Guid ProjectPublicId,
    Guid SpecPublicId,
    Guid VersionPublicId,
    Guid ScheduledPublishPublicId,
    long UserId) : ICommand, IProjectScoped;
