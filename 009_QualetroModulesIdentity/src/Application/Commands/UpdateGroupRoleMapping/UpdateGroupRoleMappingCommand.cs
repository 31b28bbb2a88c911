/*
 * Request record that updates one group-to-role mapping in an organization, both addressed by
 * public id, yielding a GroupRoleMappingDto.
 */
using MediatR;
using Qualetro.Modules.Identity.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Identity.Application.Commands.UpdateGroupRoleMapping;

/// <summary>
/// TeamPublicId is nullable, while ClearTeam is a separate required bool, so the team has two
/// distinct inputs.
/// </summary>
[RequirePermission("org:manage-members")]
public record UpdateGroupRoleMappingCommand(
    Guid OrganizationPublicId,
    Guid MappingPublicId,
    string? ExternalGroupName,
    string? ExternalGroupId,
    Guid? CustomRolePublicId,
    Guid? TeamPublicId,
    bool ClearTeam,
    int? Priority,
    long UserId
) : ICommand<GroupRoleMappingDto>;
