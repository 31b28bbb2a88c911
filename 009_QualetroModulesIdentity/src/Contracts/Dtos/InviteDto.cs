/*
 * Immutable record holding one invite's email, role, status, expiry, creation time and inviter
 * name; the custom role fields default to null.
 */
using Qualetro.Modules.Identity.Domain.Enums;
using Qualetro.Shared.Authorization;

namespace Qualetro.Modules.Identity.Contracts.Dtos;

public record InviteDto(
    Guid Id,
    string Email,
    MemberRole Role,
    InviteStatus Status,
    DateTime ExpiresAt,
    DateTime CreatedAt,
    string InvitedByName,
    Guid? CustomRoleId = null,
    string? CustomRoleName = null);
