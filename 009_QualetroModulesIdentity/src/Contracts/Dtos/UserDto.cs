/*
 * Immutable user record: Guid identifier, profile fields, onboarding flag, and optional login and
 * email-verification times.
 */
namespace Qualetro.Modules.Identity.Contracts.Dtos;

public record UserDto(
    Guid Id,
    string Email,
    string Name,
    string? AvatarUrl,
    bool HasCompletedOnboarding,
    DateTime? LastLoginAt,
    DateTime CreatedAt,
    DateTime? EmailVerifiedAt,
    string? PreferredTimeZone);
