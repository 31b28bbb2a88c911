/*
 * Immutable command record carrying a user id, a required name and an optional avatar URL and time
 * zone, answered with a UserDto.
 */
using Qualetro.Modules.Identity.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;
using UserDto = Qualetro.Modules.Identity.Contracts.Dtos.UserDto;

namespace Qualetro.Modules.Identity.Application.Commands.UpdateUserProfile;

/// <summary>
/// Nullable AvatarUrl and PreferredTimeZone let callers omit them.
/// </summary>
[RequireAuthenticatedUser]
public record UpdateUserProfileCommand(long UserId, string Name, string? AvatarUrl, string? PreferredTimeZone) : ICommand<UserDto>;
