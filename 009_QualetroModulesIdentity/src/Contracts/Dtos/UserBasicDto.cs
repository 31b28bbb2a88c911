namespace Qualetro.Modules.Identity.Contracts.Dtos;

/// <summary>
/// Minimal user projection. Resolves a user without pulling the full user
/// profile shape.
/// </summary>
public record UserBasicDto(
    long Id,
    Guid PublicId,
    string Name,
    string Email,
    string? AvatarUrl = null,
    string? PreferredTimeZone = null);
