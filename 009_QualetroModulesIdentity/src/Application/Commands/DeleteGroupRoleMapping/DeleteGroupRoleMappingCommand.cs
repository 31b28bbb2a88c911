/*
 * Carries the public ids of an organization and a group-role mapping together with a user id,
 * under the permission string org:manage-members.
 */
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Identity.Application.Commands.DeleteGroupRoleMapping;

[RequirePermission(new[] { "org:manage-members" })]
public record DeleteGroupRoleMappingCommand(
    Guid OrganizationPublicId,
    Guid MappingPublicId,
    long UserId) : ICommand;
