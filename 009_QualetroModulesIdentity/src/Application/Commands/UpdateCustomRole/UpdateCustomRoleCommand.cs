/*
 * Request record for updating a custom role in an organization by its public id; it is typed to
 * yield a CustomRoleDto.
 */
using MediatR;
using Qualetro.Modules.Identity.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Identity.Application.Commands.UpdateCustomRole;

/// <summary>
/// Name, Description, Color and PermissionList are all nullable, so any of them can be left null.
/// </summary>
[RequirePermission("org:manage-settings")]
public record UpdateCustomRoleCommand(
    Guid PublicId,
    long OrganizationId,
    string? Name,
    string? Description,
    string? Color,
    List<string>? PermissionList,
    long UserId
) : ICommand<CustomRoleDto>;
