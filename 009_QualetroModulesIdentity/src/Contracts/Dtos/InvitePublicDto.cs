/*
 * Immutable invite view with organization name, optional logo and a CanBeAccepted flag, without
 * the invite Id and inviter name of InviteDto.
 */
using Qualetro.Modules.Identity.Domain.Enums;
using Qualetro.Shared.Authorization;

namespace Qualetro.Modules.Identity.Contracts.Dtos;

public record InvitePublicDto(
    string OrganizationName,
    string? OrganizationLogoUrl,
    MemberRole Role,
    InviteStatus Status,
    DateTime ExpiresAt,
    bool CanBeAccepted,
    string Email,
    string? CustomRoleName = null);
