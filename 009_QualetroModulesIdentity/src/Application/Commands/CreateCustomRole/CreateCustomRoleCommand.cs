/*
 * Immutable command record holding the fields for a new custom role in an organization, dispatched
 * for a CustomRoleDto result.
 */
using Qualetro.Modules.Identity.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Identity.Application.Commands.CreateCustomRole;

/// <summary>
/// Record equality compares PermissionList by reference, so two commands whose separate lists hold
/// the same permission strings are not equal.
/// </summary>
[RequirePermission("org:manage-settings")]
public record CreateCustomRoleCommand(
    long OrganizationId,
    string Name,
    string? Description,
    string? Color,
    List<string> PermissionList,
    long UserId) : ICommand<CustomRoleDto>;
