/*
 * Immutable request to delete one version of a spec in a project, recording the deleting user.
 */
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Commands.DeleteSpecVersion;

/// <summary>
/// Declares specs:delete rather than specs:write, plus the Editor project role.
/// </summary>
[RequirePermission("specs:delete")]
[RequireProjectAccess(TeamProjectRole.Editor)]
public record DeleteSpecVersionCommand(
    Guid ProjectPublicId,
    Guid SpecPublicId,
    Guid VersionPublicId,
    long DeleterUserId
) : ICommand, IProjectScoped;
