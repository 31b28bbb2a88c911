namespace Qualetro.Modules.Identity.Contracts.Dtos;

#nullable enable


/// <param name="Id">Eindeutige ID des Mappings.</param>
/// <param name="CustomRoleId">ID der zugewiesenen benutzerdefinierten Rolle.</param>
/// <param name="TeamId">ID des Teams (Mandant), für den die Rolle gilt. Null = alle Teams.</param>
/// <param name="Priority">Priorität — höherer Wert gewinnt bei mehreren Mappings.</param>
public record GroupRoleMappingDto(
    System.Guid Id,
    string? ExternalGroupName,
    string? ExternalGroupId,
    System.Guid CustomRoleId,
    string? CustomRoleName,
    string? CustomRoleColor,
    System.Guid? TeamId,
    string? TeamName,
    int Priority,
    System.DateTime CreatedAt);
