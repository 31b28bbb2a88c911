/*
 * Immutable role record whose PermissionCount is stored on its own, not computed from Permissions.
 */
namespace Qualetro.Modules.Identity.Contracts.Dtos;

public record CustomRoleDto(
    Guid Id,
    string Name,
    string Description,
    string Color,
    IReadOnlyList<string> Permissions,
    int PermissionCount,
    int MemberCount,
    DateTime CreatedAt);
