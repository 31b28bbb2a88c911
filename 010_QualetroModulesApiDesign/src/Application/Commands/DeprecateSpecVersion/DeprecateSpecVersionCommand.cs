/*
 * Immutable request to mark one spec version deprecated, recording the modifying user.
 */
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Commands.DeprecateSpecVersion;

/// <summary>
/// Declares specs:write and the Editor project role; it carries no organization id.
/// </summary>
[RequirePermission("specs:write")]
[RequireProjectAccess(TeamProjectRole.Editor)]
public record DeprecateSpecVersionCommand(
    Guid ProjectPublicId,
    Guid SpecPublicId,
    Guid VersionPublicId,
    long ModifierUserId
) : ICommand, IProjectScoped;
