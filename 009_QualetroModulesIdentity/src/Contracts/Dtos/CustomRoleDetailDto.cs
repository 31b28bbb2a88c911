namespace Qualetro.Modules.Identity.Contracts.Dtos;

#nullable enable


/// <summary>
/// Detaillierte Darstellung einer benutzerdefinierten Rolle.
/// </summary>
/// <param name="Permissions">Enthaltene Berechtigungen.</param>
/// <param name="MemberCount">Anzahl der zugewiesenen Mitglieder (User und Gruppen).</param>
public record CustomRoleDetailDto(
    System.Guid Id,
    string? Name,
    string? Description,
    string? Color,
    System.Collections.Generic.IReadOnlyList<string>? Permissions,
    int MemberCount,
    System.DateTime CreatedAt,
    System.DateTime? ModifiedAt);
