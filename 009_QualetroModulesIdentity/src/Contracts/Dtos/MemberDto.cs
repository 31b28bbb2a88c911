/*
 * Immutable member record whose Id is separate from UserId; the avatar, custom role and last login
 * values may be null.
 */
using Qualetro.Shared.Authorization;

namespace Qualetro.Modules.Identity.Contracts.Dtos;

public record MemberDto(
    Guid Id,
    Guid UserId,
    string Email,
    string Name,
    string? AvatarUrl,
    MemberRole Role,
    Guid? CustomRoleId,
    string? CustomRoleName,
    DateTime JoinedAt,
    DateTime? LastLoginAt);
