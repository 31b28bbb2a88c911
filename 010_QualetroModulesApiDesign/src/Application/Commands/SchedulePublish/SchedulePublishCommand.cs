/*
 * Immutable command asking to schedule publication of one spec version to a target at a set time,
 * with release notes and the acting user; its declared result is a Guid.
 */
using Qualetro.Modules.ApiDesign.Domain.Enums;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Commands.SchedulePublish;

/// <summary>
/// EnvironmentPublicId defaults to null, so callers may omit it; the attributes name the
/// specs:write permission and the Editor project role.
/// </summary>
[RequirePermission("specs:write")]
[RequireProjectAccess(TeamProjectRole.Editor)]
public record SchedulePublishCommand(
    Guid ProjectPublicId,
    Guid SpecPublicId,
    Guid VersionPublicId,
    PublishTarget PublishTarget,
    DateTime ScheduledFor,
    string ReleaseNotes,
    long UserId,
    Guid? EnvironmentPublicId = null) : ICommand<Guid>, IProjectScoped;
