using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Documentation.Application.Commands.UploadBrandingAsset;

/// <summary>
/// Uploads a branding asset (logo or favicon) for a documentation site.
/// </summary>
/// <param name="ProjectPublicId">The project public ID (from route).</param>
/// <param name="DocumentationPublicId">The documentation to scope the asset to.</param>
/// <param name="FileStream">The image file stream.</param>
/// <param name="FileName">The original file name.</param>
/// <param name="Kind">Which branding slot the asset fills (logo or favicon).</param>
/// <param name="UserId">The admin performing the upload.</param>
/// <returns><see cref="UploadBrandingAssetResult"/> with the public URL of the stored asset.</returns>
[RequirePermission("docs:manage-portal")]
[RequireProjectAccess(TeamProjectRole.Admin)]
public record UploadBrandingAssetCommand(
    Guid ProjectPublicId,
    Guid DocumentationPublicId,
    Stream FileStream,
    string FileName,
    BrandingAssetKind Kind,
    long UserId) : ICommand<UploadBrandingAssetResult>, IProjectScoped;
