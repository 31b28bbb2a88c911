/*
 * Immutable request to delete one shared response, naming its organization, project and acting
 * user.
 */
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Commands.DeleteSharedResponse;

/// <summary>
/// Declares specs:write permission and the Editor project role.
/// </summary>
[RequirePermission("specs:write")]
[RequireProjectAccess(TeamProjectRole.Editor)]
public record DeleteSharedResponseCommand(
    long OrganizationId,
    Guid ProjectPublicId,
    Guid SharedResponsePublicId,
    long UserId
) : ICommand, IProjectScoped;
