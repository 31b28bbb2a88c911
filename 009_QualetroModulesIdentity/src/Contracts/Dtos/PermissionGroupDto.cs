namespace Qualetro.Modules.Identity.Contracts.Dtos;

/// <summary>
/// Represents a module group containing its permissions with descriptions.
/// </summary>
public record PermissionGroupDto(
    string Module,
    IReadOnlyList<PermissionDto> Permissions);
