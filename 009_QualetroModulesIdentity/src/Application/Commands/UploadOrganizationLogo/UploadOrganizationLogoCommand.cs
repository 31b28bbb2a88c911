/*
 * Command record carrying an organization id, an upload stream with its file name, content type
 * and size, and the acting user's id, answered with a string.
 */
using Qualetro.Shared.Authorization;

namespace Qualetro.Modules.Identity.Application.Commands.UploadOrganizationLogo;

/// <summary>
/// Record equality compares the Stream by reference, not its contents.
/// </summary>
[RequirePermission("org:manage-settings")]
[RequireOrgContextMatch]
public record UploadOrganizationLogoCommand(
    Guid OrganizationPublicId,
    Stream FileStream,
    string FileName,
    string ContentType,
    long FileSize,
    long UserId
) : Shared.CQRS.ICommand<string>, IOrgContextScoped;
