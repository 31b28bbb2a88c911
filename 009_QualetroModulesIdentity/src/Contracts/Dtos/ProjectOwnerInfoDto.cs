namespace Qualetro.Modules.Identity.Contracts.Dtos;

/// <summary>
/// Summary of project ownership and audit info.
/// </summary>
public record ProjectOwnerInfoDto(
    bool HasOwner,
    string? OwnerName,
    bool HasTeam,
    IReadOnlyList<string> TeamNames,
    DateTime? LastModifiedAt);
