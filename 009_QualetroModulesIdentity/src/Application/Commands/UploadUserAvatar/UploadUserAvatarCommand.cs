/*
 * Command record carrying a user's upload stream, file name, content type and size, answered with
 * a string.
 */
using Qualetro.Shared.Authorization;

namespace Qualetro.Modules.Identity.Application.Commands.UploadUserAvatar;

/// <summary>
/// FileSize is supplied separately, not read from the stream.
/// </summary>
[RequireAuthenticatedUser]
public record UploadUserAvatarCommand(
    long UserId,
    Stream FileStream,
    string FileName,
    string ContentType,
    long FileSize
) : Shared.CQRS.ICommand<string>;
