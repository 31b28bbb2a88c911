using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Documentation.Application.Commands.UploadCustomFont;

/// <summary>
/// Uploads a custom font for a documentation site.
/// </summary>
/// <param name="ProjectPublicId">The project public ID (from route).</param>
/// <param name="DocumentationPublicId">The documentation to scope the font to.</param>
/// <param name="FontFileStream">The font file stream.</param>
/// <param name="FileName">The original file name.</param>
/// <param name="IsCodeFont">True when the font is for code blocks; false for the body font.</param>
/// <param name="UserId">The admin performing the upload.</param>
/// <returns><see cref="UploadCustomFontResult"/> with the public URL of the stored font.</returns>
[RequirePermission("docs:manage-portal")]
[RequireProjectAccess(TeamProjectRole.Admin)]
public record UploadCustomFontCommand(
    Guid ProjectPublicId,
    Guid DocumentationPublicId,
    Stream FontFileStream,
    string FileName,
    bool IsCodeFont,
    long UserId) : ICommand<UploadCustomFontResult>, IProjectScoped;
