/*
 * Immutable command record naming one header exclusion to remove from a project, along with the
 * acting user.
 */
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Commands.RemoveProjectHeaderExclusion;

/// <summary>
/// Declares the specs:write permission and the Editor project role attached to this command.
/// </summary>
[RequirePermission("specs:write")]
[RequireProjectAccess(TeamProjectRole.Editor)]
public record RemoveProjectHeaderExclusionCommand(
    long OrganizationId,
    Guid ProjectPublicId,
    Guid ExclusionPublicId,
    long UserId) : ICommand, IProjectScoped;
