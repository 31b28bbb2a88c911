/*
 * Immutable command record carrying the organization, project, spec, version and modifying-user
 * identifiers needed to unpublish one spec version.
 */
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Commands.UnpublishSpecVersion;

[RequirePermission("specs:publish")]
[RequireProjectAccess(TeamProjectRole.Editor)]
public record UnpublishSpecVersionCommand(
    long OrganizationId,
    Guid ProjectPublicId,
    Guid SpecPublicId,
    Guid VersionPublicId,
    long ModifierUserId) : ICommand, IProjectScoped;
