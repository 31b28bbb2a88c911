using Qualetro.Shared.Authorization;

namespace Qualetro.Modules.ApiDesign.Application.Commands.ReturnSpecVersionToDraft;

/// <summary>
/// Returns a spec version to Draft status so it can be amended and re-submitted.
/// </summary>
[RequirePermission("specs:write")]
[RequireProjectAccess(TeamProjectRole.Editor)]
public record ReturnSpecVersionToDraftCommand(
    Guid ProjectPublicId,
    Guid SpecPublicId,
    Guid VersionPublicId,
    long ModifierUserId) : Shared.CQRS.ICommand, IProjectScoped;
