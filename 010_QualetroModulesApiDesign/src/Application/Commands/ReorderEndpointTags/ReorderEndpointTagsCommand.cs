/*
 * Command record carrying a requested tag order for one spec version, given as an ordered list of
 * tag public ids.
 */
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Commands.ReorderEndpointTags;

[RequirePermission("specs:write")]
[RequireProjectAccess(TeamProjectRole.Editor)]
public record ReorderEndpointTagsCommand(
    long OrganizationId,
    Guid ProjectPublicId,
    Guid SpecPublicId,
    Guid VersionPublicId,
    IReadOnlyList<Guid> TagPublicIds,
    long ModifierUserId) : ICommand, IProjectScoped;
