/*
 * Command record asking to map an external group to a custom role, with an optional team and an
 * integer priority; it returns a GroupRoleMappingDto.
 */
using Qualetro.Modules.Identity.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Identity.Application.Commands.CreateGroupRoleMapping;

/// <summary>
/// The organization, role and team are referenced by public Guid, while the acting user is passed
/// as a numeric id.
/// </summary>
[RequirePermission("org:manage-members")]
public record CreateGroupRoleMappingCommand(
    Guid OrganizationPublicId,
    string ExternalGroupName,
    string? ExternalGroupId,
    Guid CustomRolePublicId,
    Guid? TeamPublicId,
    int Priority,
    long UserId) : ICommand<GroupRoleMappingDto>;
