namespace Qualetro.Modules.Identity.Contracts.Dtos;

/// <summary>
/// Represents a single permission entry with its description.
/// </summary>
public record PermissionDto(
    string Permission,
    string Description);
