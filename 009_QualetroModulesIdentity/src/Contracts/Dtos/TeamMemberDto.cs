/*
 * Immutable record of one team member, with optional display name and avatar.
 */
namespace Qualetro.Modules.Identity.Contracts.Dtos;

public record TeamMemberDto(
    Guid UserId,
    string Email,
    string? Name,
    string? AvatarUrl,
    DateTime AddedAt
);
