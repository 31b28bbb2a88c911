using MediatR;

using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;


namespace Qualetro.Modules.ApiDesign.Application.Commands.NotifyDependentOwners;

/// <summary>
/// E2 (doc 17 §2.2): a producer publish — "my API changed" — notifies the
/// collaborators who depend on it. Publish authority (<c>specs:publish</c>)
/// gates who may send the nudge.
/// </summary>
[RequirePermission("specs:publish")]
[RequireProjectAccess(TeamProjectRole.Admin)]
public record NotifyDependentOwnersCommand(
    long OrganizationId,
    Guid ProjectPublicId,
    Guid SpecPublicId,
    Guid VersionPublicId,
    string VersionNumber,
    long ActorUserId
) : ICommand, IProjectScoped;
